// Stand-in for Mapsui (not served here): the spherical (web) mercator projection, EPSG:4326 <-> EPSG:3857.
using System;
using Mapsui.Geometries;

namespace Mapsui.Projection
{
    public static class SphericalMercator
    {
        private const double Radius = 6378137;

        public static Point FromLonLat(double lon, double lat)
        {
            return new Point(lon * Math.PI / 180 * Radius, Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)) * Radius);
        }

        public static Point ToLonLat(double x, double y)
        {
            return new Point(x / Radius * 180 / Math.PI, (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) * 180 / Math.PI);
        }
    }
}
