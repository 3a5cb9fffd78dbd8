// Stand-in for Revit's API (Autodesk.Revit.DB.Visual): Revit is the host and is not on these machines.
// An appearance asset holds named properties; a property may have assets connected to it.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        private readonly List<AssetProperty> _connected = new List<AssetProperty>();

        protected AssetProperty(string name) { Name = name; }

        public string Name { get; }
        public int NumberOfConnectedProperties => _connected.Count;
        public AssetProperty GetConnectedProperty(int index) => _connected[index];
        public Asset GetSingleConnectedAsset() => _connected.OfType<Asset>().FirstOrDefault();

        /// <summary>Stand-in only: connects an asset (such as a bitmap) to this property.</summary>
        public void AddConnectedAsset(Asset asset) { _connected.Add(asset); }
    }

    public class AssetProperties : AssetProperty
    {
        private readonly List<AssetProperty> _properties = new List<AssetProperty>();

        protected AssetProperties(string name) : base(name) { }

        public int Size => _properties.Count;
        public AssetProperty Get(int index) => _properties[index];
        public AssetProperty this[int index] => _properties[index];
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
        public double Value { get; set; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        public AssetPropertyDistance(string name, double value) : base(name) { Value = value; }
        public double Value { get; set; }
    }

    public class AssetPropertyInteger : AssetProperty
    {
        public AssetPropertyInteger(string name, int value) : base(name) { Value = value; }
        public int Value { get; set; }
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        public AssetPropertyBoolean(string name, bool value) : base(name) { Value = value; }
        public bool Value { get; set; }
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name) { Value = value; }
        public string Value { get; set; }
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private readonly double[] _values;
        public AssetPropertyDoubleArray4d(string name, double a, double b, double c, double d) : base(name) { _values = new[] { a, b, c, d }; }
        public IList<double> GetValueAsDoubles() => new List<double>(_values);
    }
}
