// Stand-in for BruTile (not served here): tile schemas and sources are kept as data for the map's tile
// layers. HttpTileSource.GetTile builds the tile's address and fetches it, but the MapControl stand-in
// never asks for tiles (there is no network here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using BruTile.Cache;

namespace BruTile
{
    public class Attribution
    {
        public Attribution(string text, string url)
        {
            Text = text;
            Url = url;
        }

        public string Text { get; }
        public string Url { get; }
    }

    public readonly record struct TileIndex(int Col, int Row, int Level);

    public class TileInfo
    {
        public TileIndex Index { get; set; }
    }

    public interface ITileSchema
    {
        int MinZoomLevel { get; }
        int MaxZoomLevel { get; }
    }

    public interface ITileSource
    {
        ITileSchema Schema { get; }
        string Name { get; }
        Attribution Attribution { get; }
        byte[] GetTile(TileInfo tileInfo);
    }
}

namespace BruTile.Cache
{
    public interface IPersistentCache<T>
    {
        void Add(TileIndex index, T tile);
        T Find(TileIndex index);
    }
}

namespace BruTile.Predefined
{
    public class GlobalSphericalMercator : ITileSchema
    {
        public GlobalSphericalMercator(int minZoomLevel = 0, int maxZoomLevel = 19)
        {
            MinZoomLevel = minZoomLevel;
            MaxZoomLevel = maxZoomLevel;
        }

        public int MinZoomLevel { get; }
        public int MaxZoomLevel { get; }
    }
}

namespace BruTile.Web
{
    public class HttpTileSource : ITileSource
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly string urlFormatter;
        private readonly List<string> serverNodes;
        private readonly string apiKey;
        private readonly IPersistentCache<byte[]> persistentCache;
        private readonly Func<Uri, byte[]> tileFetcher;

        public HttpTileSource(ITileSchema tileSchema, string urlFormatter, IEnumerable<string> serverNodes = null, string apiKey = null,
            string name = null, IPersistentCache<byte[]> persistentCache = null, Func<Uri, byte[]> tileFetcher = null, Attribution attribution = null)
        {
            Schema = tileSchema;
            this.urlFormatter = urlFormatter;
            this.serverNodes = serverNodes?.ToList();
            this.apiKey = apiKey;
            Name = name;
            this.persistentCache = persistentCache;
            this.tileFetcher = tileFetcher ?? (uri => Client.GetByteArrayAsync(uri).GetAwaiter().GetResult());
            Attribution = attribution;
        }

        public ITileSchema Schema { get; }
        public string Name { get; }
        public Attribution Attribution { get; }

        public byte[] GetTile(TileInfo tileInfo)
        {
            TileIndex index = tileInfo.Index;
            byte[] tile = persistentCache?.Find(index);
            if (tile != null)
                return tile;
            string url = urlFormatter.Replace("{x}", index.Col.ToString()).Replace("{y}", index.Row.ToString())
                .Replace("{z}", index.Level.ToString()).Replace("{k}", apiKey);
            if (serverNodes != null)
                url = url.Replace("{s}", serverNodes[(index.Col + index.Row) % serverNodes.Count]);
            tile = tileFetcher(new Uri(url));
            persistentCache?.Add(index, tile);
            return tile;
        }
    }
}
