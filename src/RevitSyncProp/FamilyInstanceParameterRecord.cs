/*
 * Bundles a Revit parameter and its family instance with a type record, value and data type.
 */
using Autodesk.Revit.DB;

namespace RevitSyncProp
{
    public class FamilyInstanceParameterRecord
    {
        public Parameter param;
        public FamilyInstance fInst;
        public TypeRecord tr;
        public object pvalue;
        public DesiteRevitPlugin.DataType ptype;
    }
}
