/*
 * Keeps a process-wide registry of property types keyed by group, name and XML Schema data type.
 * It hands out a new sequential id the first time a key is seen and returns the same instance
 * afterwards. The Parameter overload derives the key from the parameter's definition and also
 * fills a group display label and a unit name. The string overload uses the group as its own
 * label. Both overloads share one dictionary and counter, so ids are unique across them for as
 * long as the static state lives.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitDWFExport
{
    public class PropertyType
    {
        /// <summary>
        /// Ids handed out here start at 1, while the default constructor and the placeholder type
        /// use 0.
        /// </summary>
        private static int idCounter = 1;

        /// <summary>
        /// Keys have the form group::name##datatype, e.g. group "G", name "Width" and "xs:double"
        /// give "G::Width##xs:double".
        /// </summary>
        public static Dictionary<string, PropertyType> _key_propertyType_Dict = new Dictionary<string, PropertyType>();

        /// <summary>
        /// Returned for parameters without a definition. It has id 0 and a null data type, and it
        /// is never added to the dictionary.
        /// </summary>
        private static PropertyType __dummy_propertyType = new PropertyType();

        public PropertyType()
        {
            this.name = "dummy";
            this.dataType = null;
            this.id = 0;
            this.unitCode = null;
            this.group = "dummy";
            this.groupLabel = "dummy";
        }

        public string group
        {
            get; set;
        }

        public string groupLabel
        {
            get; set;
        }

        public string name
        {
            get; set;
        }

        public string dataType
        {
            get; set;
        }

        public int id
        {
            get; set;
        }

        public string unitCode
        {
            get; set;
        }

        public static PropertyType getPropertyType(string group, string name, string xsDatatype)
        {
            // Uses the same key layout as the Parameter overload, so equal group, name and data
            // type resolve to one shared entry.
            var key = group + "::" + name + "##" + xsDatatype;
            if (_key_propertyType_Dict.ContainsKey(key))
            {
                return _key_propertyType_Dict[key];
            }
            else
            {
                PropertyType propertyType = new PropertyType();
                propertyType.group = group;
                propertyType.groupLabel = group;
                propertyType.name = name;
                propertyType.dataType = xsDatatype;
                // Post-increment: the new type takes the current counter value, e.g. the first
                // type gets 1 and the counter moves to 2.
                propertyType.id = idCounter++;
                _key_propertyType_Dict.Add(key, propertyType);

                return propertyType;
            }
        }

        public static PropertyType getPropertyType(Parameter parameter)
        {

            if (parameter.Definition == null)
            {
                return __dummy_propertyType;
            }

            // The key uses the string form of the group's ForgeTypeId. The readable label is
            // looked up separately below and stored only in groupLabel.
            var groupTypeId = parameter.Definition.GetGroupTypeId();
            String group = groupTypeId.ToString();
            // Because the data type is part of the key, two parameters with the same group and
            // name but different storage types become two types with different ids.
            String xsDatatype = getXsByStorageTypeAndParameterType(parameter.StorageType, parameter.Definition.GetDataType());

            String key = group + "::" + parameter.Definition.Name + "##" + xsDatatype;

            if (_key_propertyType_Dict.ContainsKey(key))
            {
                return _key_propertyType_Dict[key];
            }
            else
            {
                PropertyType propertyType = new PropertyType();
                propertyType.group = group;
                propertyType.groupLabel = LabelUtils.GetLabelForGroup(groupTypeId);
                propertyType.name = parameter.Definition.Name;
                propertyType.dataType = xsDatatype;
                // The unit comes only from the parameter that creates the entry. Later parameters
                // with the same key reuse it even if their unit differs.
                propertyType.unitCode = getUnitType(parameter);

                propertyType.id = idCounter++;
                _key_propertyType_Dict.Add(key, propertyType);

                return propertyType;
            }

        }

        /// <summary>
        /// Gets the unit name of the parameter's unit type
        /// 
        /// this can throw Autodesk.Revit.Exceptions.InvalidOperationException for some parameters
        /// </summary>
        private static String getUnitType(Parameter parameter)
        {
            // Empty string is the fallback when the unit cannot be read, and WriteXML writes no
            // unit attribute for an empty unit.
            String XsUnit = "";

            try
            {
                XsUnit = getUnit(parameter.GetUnitTypeId());
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                //ignore InvalidOperationException, which prohibits access to some parameters
            }

            return XsUnit;
        }

        

        /// <summary>
        /// Doubles map to xs:double, and integers to xs:boolean for yes/no specs or xs:long
        /// otherwise. Element ids map to xs:IDREF, strings to xs:string, and anything else, such as
        /// StorageType.None, to "void".
        /// </summary>
        private static string getXsByStorageTypeAndParameterType(StorageType storageType, ForgeTypeId parameterType) 
        {
            String xsDatatype = "void";

            switch (storageType)
            {
                case StorageType.Double:
                    xsDatatype = "xs:double";
                    break;
                case StorageType.Integer:
                    if (parameterType == SpecTypeId.Boolean.YesNo)
                    {
                        xsDatatype = "xs:boolean";
                    }
                    else
                    {
                        xsDatatype = "xs:long";
                    }
                    break;
                case StorageType.ElementId:
                    xsDatatype = "xs:IDREF";
                    break;
                case StorageType.String:
                    xsDatatype = "xs:string";
                    break;
                default:
                    break;
            }
            return xsDatatype;
        }

        /// <summary>
        /// Known unit ids get a short fixed symbol, e.g. UnitTypeId.SquareMeters gives "m2".
        /// General and currency give an empty string, so no unit is written for them. Any other
        /// unit falls back to Revit's display label for it.
        /// </summary>
        private static string getUnit(ForgeTypeId forgeTypeId)
        {
            String unitName = null;

            if (forgeTypeId == UnitTypeId.General) { unitName = ""; }
            else if (forgeTypeId == UnitTypeId.Millimeters) { unitName = "mm" ; }
            else if (forgeTypeId == UnitTypeId.Centimeters) { unitName = "cm"; }
            else if (forgeTypeId == UnitTypeId.Meters) { unitName = "m"; }
            else if (forgeTypeId == UnitTypeId.MetersCentimeters) { unitName = "m"; }
            else if (forgeTypeId == UnitTypeId.Percentage) { unitName = "%"; }
            else if (forgeTypeId == UnitTypeId.Currency) { unitName = ""; }
            else if (forgeTypeId == UnitTypeId.WattsPerSquareMeterKelvin) { unitName = "Watt/(m2*K)"; }
            else if (forgeTypeId == UnitTypeId.SquareMeterKelvinsPerWatt) { unitName = "m2*K/Watt"; }
            else if (forgeTypeId == UnitTypeId.KilojoulesPerKelvin) { unitName = "kJ/K"; }
            else if (forgeTypeId == UnitTypeId.Acres) { unitName = "Acre"; }
            else if (forgeTypeId == UnitTypeId.Hectares) { unitName = "ha"; }
            else if (forgeTypeId == UnitTypeId.SquareMeters) { unitName = "m2"; }
            else if (forgeTypeId == UnitTypeId.SquareMillimeters) { unitName = "mm2"; }
            else if (forgeTypeId == UnitTypeId.SquareCentimeters) { unitName = "cm2"; }
            else if (forgeTypeId == UnitTypeId.SquareCentimetersPerMeter) { unitName = "cm2/m"; }
            else if (forgeTypeId == UnitTypeId.SquareInches) { unitName = "inch2"; }
            else if (forgeTypeId == UnitTypeId.SquareFeet) { unitName = "ft2"; }
            else if (forgeTypeId == UnitTypeId.CubicFeet) { unitName = "ft3"; }
            else if (forgeTypeId == UnitTypeId.CubicCentimeters) { unitName = "cm3"; }
            else if (forgeTypeId == UnitTypeId.CubicInches) { unitName = "inch3"; }
            else if (forgeTypeId == UnitTypeId.CubicMeters) { unitName = "m3"; }
            else if (forgeTypeId == UnitTypeId.CubicMillimeters) { unitName = "mm3"; }
            else if (forgeTypeId == UnitTypeId.CubicYards) { unitName = "yard3"; }
            else if (forgeTypeId == UnitTypeId.UsGallons) { unitName = "Gallon"; }
            else if (forgeTypeId == UnitTypeId.Liters) { unitName = "lt"; }
            else if (forgeTypeId == UnitTypeId.BritishThermalUnitsPerHourSquareFootDegreeFahrenheit) { unitName = "BTU/(h*ft2*F)"; }
            else 
            { 
                unitName = LabelUtils.GetLabelForUnit(forgeTypeId);
            }

            return unitName;
        }

    }
}
