/*
 * Pairs a value with a type id, an update time and a DataType, which setTypeFromString derives
 * from an XML Schema type name.
 */
using DesiteRevitPlugin;
using System;

namespace RevitSyncProp
{
    /// <summary>
    /// Generic physical parameter as it is used in Desite
    /// </summary>
    public class ParameterRecord
    {
        public int typeId;
        public object value;
        public DataType type;
        public DateTime updated;

        /// <summary>
        /// Compares the name exactly and case-sensitively, sets type and returns true for a known
        /// name; for any other name it still sets String but returns false. For example, "xs:long"
        /// gives Int and true, while "xs:float" or "XS:string" gives String and false.
        /// </summary>
        public bool setTypeFromString(string typeName)
        {
            if (typeName == "xs:boolean")
            {
                type = DataType.Bool;
                return true;
            }
            if (typeName == "xs:string")
            {
                type = DataType.String;
                return true;
            }
            if (typeName == "xs:double")
            {
                type = DataType.Double;
                return true;
            }
            else if (typeName == "xs:long")
            {
                type = DataType.Int;
                return true;
            }
            else if (typeName == "xs:anyURI")
            {
                type = DataType.URI;
                return true;
            }
            else if (typeName == "xs:IDREF")
            {
                type = DataType.String;
                return true;
            }
            else if (typeName == "xs:dateTime")
            {
                type = DataType.String;
                return true;
            }
            else if (typeName == "xs:date")
            {
                type = DataType.String;
                return true;
            }
            else if (typeName == "xs:int")
            {
                type = DataType.Int;
                return true;
            }
            else if (typeName == "xs:ID")
            {
                type = DataType.String;
                return true;
            }

            else
            {
                type = DataType.String;
                return false;
            }
        }
    }
}
