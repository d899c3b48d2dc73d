/*
 * Stores per-page view settings through ModelBase.Set: zoom, grid cell size and pan offsets. It
 * also has plain IsSaved and IsNew flags that don't go through Set.
 */
namespace SchemeManager.Models
{
    public class PageStateModel : ModelBase
    {
        private double zoom;
        public double Zoom
        {
            get => zoom;
            set => Set(ref zoom, value);
        }

        private double cellSize;
        public double CellSize
        {
            get => cellSize;
            set => Set(ref cellSize, value);
        }

        private double offsetX;
        public double OffsetX
        {
            get => offsetX;
            set => Set(ref offsetX, value);
        }

        private double offsetY;
        public double OffsetY
        {
            get => offsetY;
            set => Set(ref offsetY, value);
        }

        public bool IsSaved { get; set; }

        public bool IsNew { get; set; }
    }
}
