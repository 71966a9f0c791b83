// Stands in for Revit's API (Autodesk.Revit.DB): type ids of specs, units and parameter groups,
// their labels and the conversion from internal units (feet, radians).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        internal static readonly Dictionary<string, string> labels = new Dictionary<string, string>();

        public ForgeTypeId() : this("") { }

        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        public string TypeId { get; }

        public bool Empty() => TypeId.Length == 0;

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;

        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);

        public override int GetHashCode() => TypeId.GetHashCode();

        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);

        internal static ForgeTypeId define(string typeId, string label)
        {
            labels[typeId] = label;
            return new ForgeTypeId(typeId);
        }
    }

    public static class SpecTypeId
    {
        /// <summary>
        /// Type ids here are short strings such as "spec:length", unlike the longer, versioned ids
        /// Revit uses, so comparing TypeId text with real Revit ids gives no match in this stub.
        /// </summary>
        public static ForgeTypeId Number { get; } = ForgeTypeId.define("spec:number", "Number");
        public static ForgeTypeId Length { get; } = ForgeTypeId.define("spec:length", "Length");
        public static ForgeTypeId Area { get; } = ForgeTypeId.define("spec:area", "Area");
        public static ForgeTypeId Volume { get; } = ForgeTypeId.define("spec:volume", "Volume");
        public static ForgeTypeId Angle { get; } = ForgeTypeId.define("spec:angle", "Angle");
        public static ForgeTypeId Slope { get; } = ForgeTypeId.define("spec:slope", "Slope");
        public static ForgeTypeId Currency { get; } = ForgeTypeId.define("spec:currency", "Currency");

        public static class String
        {
            public static ForgeTypeId Text { get; } = ForgeTypeId.define("spec:text", "Text");
            public static ForgeTypeId Url { get; } = ForgeTypeId.define("spec:url", "URL");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = ForgeTypeId.define("spec:integer", "Integer");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = ForgeTypeId.define("spec:yesNo", "Yes/No");
        }

        public static class Reference
        {
            public static ForgeTypeId Material { get; } = ForgeTypeId.define("spec:material", "Material");
        }

        internal static StorageType storageOf(ForgeTypeId spec)
        {
            if (spec == String.Text || spec == String.Url) return StorageType.String;
            if (spec == Int.Integer || spec == Boolean.YesNo) return StorageType.Integer;
            if (spec == Reference.Material) return StorageType.ElementId;
            return spec == null || spec.Empty() ? StorageType.None : StorageType.Double;
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = ForgeTypeId.define("group:identityData", "Identity Data");
    }

    public static class UnitTypeId
    {
        /// <summary>
        /// How many of each unit one internal unit (foot, square foot, cubic foot, radian) makes.
        /// </summary>
        internal static readonly Dictionary<ForgeTypeId, double> factors = new Dictionary<ForgeTypeId, double>();

        public static ForgeTypeId General { get; } = unit("general", "General", 1);
        public static ForgeTypeId Millimeters { get; } = unit("millimeters", "Millimeters", 304.8);
        public static ForgeTypeId Centimeters { get; } = unit("centimeters", "Centimeters", 30.48);
        public static ForgeTypeId Meters { get; } = unit("meters", "Meters", 0.3048);
        public static ForgeTypeId MetersCentimeters { get; } = unit("metersCentimeters", "Meters and centimeters", 0.3048);
        public static ForgeTypeId Degrees { get; } = unit("degrees", "Degrees", 180 / Math.PI);
        public static ForgeTypeId Percentage { get; } = unit("percentage", "Percentage", 100);
        public static ForgeTypeId Currency { get; } = unit("currency", "Currency", 1);
        public static ForgeTypeId WattsPerSquareMeterKelvin { get; } = unit("wattsPerSquareMeterKelvin", "Watts per square meter kelvin", double.NaN);
        public static ForgeTypeId SquareMeterKelvinsPerWatt { get; } = unit("squareMeterKelvinsPerWatt", "Square meter kelvins per watt", double.NaN);
        public static ForgeTypeId KilojoulesPerKelvin { get; } = unit("kilojoulesPerKelvin", "Kilojoules per kelvin", double.NaN);
        public static ForgeTypeId BritishThermalUnitsPerHourSquareFootDegreeFahrenheit { get; } =
            unit("britishThermalUnitsPerHourSquareFootDegreeFahrenheit", "BTU per hour square foot degree Fahrenheit", double.NaN);
        public static ForgeTypeId Acres { get; } = unit("acres", "Acres", 1 / 43560.0);
        public static ForgeTypeId Hectares { get; } = unit("hectares", "Hectares", 0.09290304 / 10000);
        public static ForgeTypeId SquareMeters { get; } = unit("squareMeters", "Square meters", 0.09290304);
        public static ForgeTypeId SquareMillimeters { get; } = unit("squareMillimeters", "Square millimeters", 92903.04);
        public static ForgeTypeId SquareCentimeters { get; } = unit("squareCentimeters", "Square centimeters", 929.0304);
        public static ForgeTypeId SquareCentimetersPerMeter { get; } = unit("squareCentimetersPerMeter", "Square centimeters per meter", 929.0304 / 0.3048);
        public static ForgeTypeId SquareInches { get; } = unit("squareInches", "Square inches", 144);
        public static ForgeTypeId SquareFeet { get; } = unit("squareFeet", "Square feet", 1);
        public static ForgeTypeId CubicFeet { get; } = unit("cubicFeet", "Cubic feet", 1);
        public static ForgeTypeId CubicCentimeters { get; } = unit("cubicCentimeters", "Cubic centimeters", 28316.846592);
        public static ForgeTypeId CubicInches { get; } = unit("cubicInches", "Cubic inches", 1728);
        public static ForgeTypeId CubicMeters { get; } = unit("cubicMeters", "Cubic meters", 0.028316846592);
        public static ForgeTypeId CubicMillimeters { get; } = unit("cubicMillimeters", "Cubic millimeters", 28316846.592);
        public static ForgeTypeId CubicYards { get; } = unit("cubicYards", "Cubic yards", 1 / 27.0);
        public static ForgeTypeId UsGallons { get; } = unit("usGallons", "US gallons", 7.48051948);
        public static ForgeTypeId Liters { get; } = unit("liters", "Liters", 28.316846592);

        static ForgeTypeId unit(string name, string label, double factor)
        {
            var id = ForgeTypeId.define("unit:" + name, label);
            factors[id] = factor;
            return id;
        }

        /// <summary>
        /// The display unit of a measurable spec in a metric project; null for the others.
        /// </summary>
        internal static ForgeTypeId unitOf(ForgeTypeId spec)
        {
            if (spec == SpecTypeId.Number) return General;
            if (spec == SpecTypeId.Length) return Meters;
            if (spec == SpecTypeId.Area) return SquareMeters;
            if (spec == SpecTypeId.Volume) return CubicMeters;
            if (spec == SpecTypeId.Angle) return Degrees;
            if (spec == SpecTypeId.Slope) return Percentage;
            if (spec == SpecTypeId.Currency) return Currency;
            return null;
        }
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            // Units registered with a NaN factor, the thermal ones such as watts per square meter
            // kelvin, throw ArgumentException here, whereas Revit converts to them.
            if (!UnitTypeId.factors.TryGetValue(unitTypeId, out double factor) || double.IsNaN(factor))
                throw new ArgumentException("No conversion to the unit '" + unitTypeId + "'.");
            return value * factor;
        }
    }

    public static class LabelUtils
    {
        static LabelUtils()
        {
            // Labels are registered when the type ids are first defined.
            foreach (var type in new[] { typeof(SpecTypeId), typeof(GroupTypeId), typeof(UnitTypeId) })
            {
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }

        public static string GetLabelForGroup(ForgeTypeId groupTypeId) => label(groupTypeId, "Other");

        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => label(unitTypeId, "");

        /// <summary>
        /// A registered label, or the name part of the id ("group:Dimensions" gives "Dimensions").
        /// </summary>
        static string label(ForgeTypeId id, string emptyLabel)
        {
            if (id.Empty()) return emptyLabel;
            return ForgeTypeId.labels.TryGetValue(id.TypeId, out var label) ? label : id.TypeId.Substring(id.TypeId.IndexOf(':') + 1);
        }
    }
}
