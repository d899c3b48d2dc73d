// Stand-in for Mapsui (not served here): features (a geometry, its styles and named fields) and the in-memory
// provider a layer draws them from.
using System.Collections.Generic;
using Mapsui.Geometries;
using Mapsui.Styles;

namespace Mapsui.Providers
{
    public class Feature
    {
        private readonly Dictionary<string, object> fields = new Dictionary<string, object>();

        public Geometry Geometry { get; set; }
        public List<IStyle> Styles { get; } = new List<IStyle>();

        public object this[string key]
        {
            get => fields.TryGetValue(key, out object value) ? value : null;
            set => fields[key] = value;
        }
    }

    public class Features : List<Feature>
    {
    }

    public class MemoryProvider
    {
        public MemoryProvider(IEnumerable<Feature> features)
        {
            Features = features;
        }

        internal IEnumerable<Feature> Features { get; }
    }
}
