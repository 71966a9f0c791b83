/*
 * Public boolean flags, each standing for one kind of problem; the constructor sets every one to
 * false, so a new instance reports no problem until a flag is set.
 */
namespace RevitSyncProp
{
    public class ErrorFlags
    {
        public bool multipleValues;
        public bool group;
        public bool nestedGroup;
        public bool missingParameter;
        public bool typeCast;
        /// <summary>
        /// Separate from typeCast, so the two can be set independently of each other.
        /// </summary>
        public bool typeCastFail;
        public bool readOnly;
        public bool linkedDocument;

        public ErrorFlags()
        {
            multipleValues = false;
            group = false;
            nestedGroup = false;
            missingParameter = false;
            typeCast = false;
            typeCastFail = false;
            readOnly = false;
            linkedDocument = false;
        }
    }
}
