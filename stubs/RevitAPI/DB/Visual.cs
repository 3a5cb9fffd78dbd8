// Stand-in for Revit's API (Autodesk.Revit.DB.Visual): Revit is the host and is not on these machines.
// An appearance asset holds named properties; the stand-in connects no assets (such as bitmaps) to them.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        protected AssetProperty(string name) { Name = name; }

        public string Name { get; }
        public int NumberOfConnectedProperties => 0;
        public Asset GetSingleConnectedAsset() => null;
    }

    public class AssetProperties : AssetProperty
    {
        private readonly List<AssetProperty> _properties = new List<AssetProperty>();

        protected AssetProperties(string name) : base(name) { }

        public AssetProperty FindByName(string name) => _properties.FirstOrDefault(p => p.Name == name);

        /// <summary>Stand-in only.</summary>
        public T Add<T>(T property) where T : AssetProperty { _properties.Add(property); return property; }
    }

    public class Asset : AssetProperties
    {
        /// <summary>Stand-in only: name is the schema name, such as "PrismOpaqueSchema".</summary>
        public Asset(string name) : base(name) { }
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string name, double value) : base(name) { Value = value; }
        public double Value { get; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        public AssetPropertyDistance(string name, double value) : base(name) { Value = value; }
        public double Value { get; }
    }

    public class AssetPropertyInteger : AssetProperty
    {
        public AssetPropertyInteger(string name, int value) : base(name) { Value = value; }
        public int Value { get; }
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        public AssetPropertyBoolean(string name, bool value) : base(name) { Value = value; }
        public bool Value { get; }
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name) { Value = value; }
        public string Value { get; }
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private readonly double[] _values;
        public AssetPropertyDoubleArray4d(string name, double a, double b, double c, double d) : base(name) { _values = new[] { a, b, c, d }; }
        public IList<double> GetValueAsDoubles() => new List<double>(_values);
    }
}
