// Stand-in for Mapsui (not served here): the geometries the map features carry, in map units (metres of
// spherical mercator).
using System.Collections.Generic;

namespace Mapsui.Geometries
{
    public abstract class Geometry
    {
    }

    public class Point : Geometry
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public class LineString : Geometry
    {
        public List<Point> Vertices { get; set; } = new List<Point>();
    }
}
