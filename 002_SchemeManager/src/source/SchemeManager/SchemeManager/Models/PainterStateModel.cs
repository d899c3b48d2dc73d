/*
 * Holds a single zoom value for the painter, set through ModelBase.Set.
 */
namespace SchemeManager.Models
{
    public class PainterStateModel : ModelBase
    {
        private double zoom;
        public double Zoom
        {
            get => zoom;
            set => Set(ref zoom, value);
        }
    }
}
