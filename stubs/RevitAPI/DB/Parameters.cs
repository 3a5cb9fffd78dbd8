// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
// Parameters an element holds, read as Revit reads them; values in Revit's internal units (feet, radians).
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    /// <summary>The built-in parameters part 3 reads (callers use the names only; the numbers are not Revit's).</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ELEM_FAMILY_PARAM,
        BASEPOINT_NORTHSOUTH_PARAM,
        BASEPOINT_EASTWEST_PARAM,
        BASEPOINT_ELEVATION_PARAM,
        BASEPOINT_ANGLETON_PARAM,
    }

    /// <summary>Groups of the properties palette (callers use the names only; the numbers are not Revit's).</summary>
    public enum BuiltInParameterGroup
    {
        INVALID = -1,
        PG_CONSTRAINTS,
        PG_GEOMETRY,
        PG_IDENTITY_DATA,
        PG_DATA,
        PG_MATERIALS,
    }

    /// <summary>Revit 2020's display units (before ForgeTypeId).</summary>
    public enum DisplayUnitType
    {
        DUT_UNDEFINED = -2,
        DUT_METERS = 0,
        DUT_CENTIMETERS = 1,
        DUT_MILLIMETERS = 2,
        DUT_DECIMAL_FEET = 3,
        DUT_DECIMAL_DEGREES = 15,
    }

    public static class UnitUtils
    {
        /// <summary>
        /// This stub converts only these five units and throws for any other; Revit converts every
        /// unit valid for the value.
        /// </summary>
        public static double ConvertFromInternalUnits(double value, DisplayUnitType displayUnit)
        {
            switch (displayUnit)
            {
                case DisplayUnitType.DUT_METERS: return value * 0.3048;
                case DisplayUnitType.DUT_CENTIMETERS: return value * 30.48;
                case DisplayUnitType.DUT_MILLIMETERS: return value * 304.8;
                case DisplayUnitType.DUT_DECIMAL_FEET: return value;
                case DisplayUnitType.DUT_DECIMAL_DEGREES: return value * 180 / Math.PI;
                default: throw new Exceptions.ArgumentException("The display unit is not valid here: " + displayUnit);
            }
        }
    }

    /// <summary>Names of parameter groups in the language Revit runs in (set by Product.SetPreferredLanguage).</summary>
    public static class LabelUtils
    {
        internal static LanguageType Language = LanguageType.English_USA;

        private static readonly Dictionary<BuiltInParameterGroup, string[]> Labels = new Dictionary<BuiltInParameterGroup, string[]>
        {
            { BuiltInParameterGroup.INVALID, new[] { "Other", "其他" } },
            { BuiltInParameterGroup.PG_CONSTRAINTS, new[] { "Constraints", "约束" } },
            { BuiltInParameterGroup.PG_GEOMETRY, new[] { "Dimensions", "尺寸标注" } },
            { BuiltInParameterGroup.PG_IDENTITY_DATA, new[] { "Identity Data", "标识数据" } },
            { BuiltInParameterGroup.PG_DATA, new[] { "Data", "数据" } },
            { BuiltInParameterGroup.PG_MATERIALS, new[] { "Materials and Finishes", "材质和装饰" } },
        };

        public static string GetLabelFor(BuiltInParameterGroup parameterGroup)
        {
            // This stub gives English for every language but Simplified Chinese; Revit gives the
            // label in each language it runs in.
            return Labels[parameterGroup][Language == LanguageType.Chinese_Simplified ? 1 : 0];
        }
    }

    public class Definition
    {
        internal Definition(string name, BuiltInParameterGroup group) { Name = name; ParameterGroup = group; }
        public string Name { get; }
        public BuiltInParameterGroup ParameterGroup { get; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameterGroup group, BuiltInParameter builtIn) : base(name, group) { BuiltInParameter = builtIn; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public class Parameter
    {
        private readonly object _value;
        private readonly DisplayUnitType _displayUnit;
        private readonly string _valueText;

        internal Parameter(Element element, InternalDefinition definition, object value, DisplayUnitType displayUnit, string valueText = null)
        {
            Element = element;
            Definition = definition;
            _value = value;
            _displayUnit = displayUnit;
            _valueText = valueText;
            StorageType = value is string ? StorageType.String : value is double ? StorageType.Double
                : value is int ? StorageType.Integer : value is ElementId ? StorageType.ElementId : StorageType.None;
        }

        public Definition Definition { get; }
        public Element Element { get; }
        public StorageType StorageType { get; }

        public string AsString() => _value as string;
        public double AsDouble() => _value is double d ? d : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The value as Revit shows it: numbers in the parameter's display unit, an id as its element's name.</summary>
        public string AsValueString()
        {
            if (_valueText != null) { return _valueText; }
            switch (_value)
            {
                case double d when _displayUnit == DisplayUnitType.DUT_DECIMAL_DEGREES:
                    return UnitUtils.ConvertFromInternalUnits(d, _displayUnit).ToString("0.00", CultureInfo.InvariantCulture) + "°";
                case double d when _displayUnit == DisplayUnitType.DUT_MILLIMETERS:
                    return UnitUtils.ConvertFromInternalUnits(d, _displayUnit).ToString("0", CultureInfo.InvariantCulture);
                case double d when _displayUnit != DisplayUnitType.DUT_UNDEFINED:
                    return UnitUtils.ConvertFromInternalUnits(d, _displayUnit).ToString("0.000", CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString(CultureInfo.InvariantCulture);
                case ElementId id:
                    return Element?.Document?.GetElement(id)?.Name;
                default:
                    return _value?.ToString();
            }
        }
    }
}
