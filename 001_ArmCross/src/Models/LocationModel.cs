/*
 * A geographic point read from the JSON names latitude and longitude, whose setters raise change
 * notifications so bound views follow each new value.
 */
using ReactiveUI;
using Newtonsoft.Json;

namespace ArmCross.Models
{
    public class LocationModel : ModelBase
    {
        private double lat;
        private double lon;

        [JsonProperty("latitude")]
        public double Lat
        {
            get => lat;
            set => this.RaiseAndSetIfChanged(ref lat, value);
        }

        [JsonProperty("longitude")]
        public double Lon
        {
            get => lon;
            set => this.RaiseAndSetIfChanged(ref lon, value);
        }
    }
}
