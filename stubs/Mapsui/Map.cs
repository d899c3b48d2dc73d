// Stand-in for Mapsui (not served here): the map (its layers and home view) and the navigator that sets the
// view: the world point at the control's centre and the resolution in map units per pixel.
using System;
using System.Collections.Generic;
using Mapsui.Geometries;
using Mapsui.Layers;

namespace Mapsui
{
    public class Map
    {
        public List<ILayer> Layers { get; } = new List<ILayer>();
        public Action<Navigator> Home { get; set; }
    }

    public class Navigator
    {
        private readonly Action changed;

        internal Navigator(Action changed)
        {
            this.changed = changed;
        }

        internal Point Center { get; private set; } = new Point(0, 0);
        // The whole world (2 * pi * 6378137 m) across 512 pixels.
        internal double Resolution { get; private set; } = 78271.517;
        internal bool Navigated { get; private set; }

        public void ZoomTo(double resolution)
        {
            NavigateTo(Center, resolution);
        }

        public void CenterOn(Point center)
        {
            NavigateTo(center, Resolution);
        }

        public void NavigateTo(Point center, double resolution)
        {
            Center = center;
            Resolution = resolution;
            Navigated = true;
            changed();
        }
    }
}
