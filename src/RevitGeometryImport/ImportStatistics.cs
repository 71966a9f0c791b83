/*
 * Plain counters tallied during an import, grouped by geometry kind and by reason an object was
 * skipped.
 */
namespace RevitGeometryImport
{
    public class ImportStatistics
    {
        public int solidBrep;
        public int openBrep;
        public int solidTess;
        public int openTess;
        public int nameChanged;
        /// <summary>
        /// Sums only the four geometry counters; nameChanged and skipped objects are not included.
        /// </summary>
        public int totalObjects() { return solidBrep + openBrep + solidTess + openTess; }
        public skippedColl skipped = new skippedColl();
        public class skippedColl
        {
            public int noTriangles;
            public int error;
        }
    }
}
