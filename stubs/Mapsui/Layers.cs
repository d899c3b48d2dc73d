// Stand-in for Mapsui (not served here): map layers. A Layer's features are drawn by the MapControl;
// a TileLayer keeps its tile source but is not drawn (tiles are not downloaded here).
using BruTile;
using Mapsui.Providers;
using Mapsui.Styles;

namespace Mapsui.Layers
{
    public interface ILayer
    {
        string Name { get; set; }
    }

    public class Layer : ILayer
    {
        public string Name { get; set; }
        public IStyle Style { get; set; }
        public string CRS { get; set; }
        public MemoryProvider DataSource { get; set; }
    }

    public class TileLayer : ILayer
    {
        public TileLayer(ITileSource tileSource)
        {
            TileSource = tileSource;
        }

        public string Name { get; set; }
        internal ITileSource TileSource { get; }
    }
}
