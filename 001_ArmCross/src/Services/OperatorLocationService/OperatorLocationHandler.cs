/*
 * Holds location records for sites and operators: a site is copied into a LocationContainer with a
 * zero time, while operator positions arrive as JSON wrapped in a VallalinResponseModel, are
 * unwrapped by ParseModel or ParseModels, and are mapped into the same container by
 * ToLocationContainer, with the operator's name looked up in the user cache.
 */
using ArmCross.Models;
using Newtonsoft.Json;

namespace ArmCross.Services.OperatorLocationService;
public class LocationContainer
{
    public int ParentId { get; set; }
    public string Name { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    public uint Time { get; set; }

    /// <summary>
    /// Copies the site's name, coordinates and id into a new container; Time is set to 0, so site
    /// entries carry no timestamp.
    /// </summary>
    public static LocationContainer FromSite(SiteModel site)
    {
        var newLocation = new LocationContainer();
        newLocation.Name = site.Name;
        newLocation.Lat = site.Location.Lat;
        newLocation.Lon = site.Location.Lon;
        newLocation.ParentId = site.Id;
        newLocation.Time = 0;

        return newLocation;
    }
}


public class LocationOperator
{
    [JsonProperty("operator")]
    public int OperatorId { get; set; }

    [JsonProperty("time")]
    public uint Time { get; set; }

    [JsonProperty("lat")]
    public double Lat { get; set; }

    [JsonProperty("lon")]
    public double Lon { get; set; }

    public LocationContainer ToLocationContainer()
    {
        var newLocation = new LocationContainer();
        newLocation.Lat = Lat;
        newLocation.Lon = Lon;
        newLocation.ParentId = OperatorId;
        newLocation.Time = Time;
        newLocation.Name = Name;

        return newLocation;
    }

    public static LocationOperator ParseModel(string packet)
    {
        var response = JsonConvert.DeserializeObject<VallalinResponseModel<LocationOperator>>(packet);
        return response.Data;
    }

    /// <summary>
    /// Looked up on every read: a non-negative id is cast to uint and passed to the user cache, and
    /// a negative id or a user the cache does not return both give null, so ToLocationContainer can
    /// produce a container with a null Name.
    /// </summary>
    public string Name => OperatorId >= 0 ? App.CacheService.CacheController.GetUser((uint)OperatorId)?.Name : null;

    public static System.Collections.Generic.List<LocationOperator> ParseModels(string packet)
    {
        var response = JsonConvert.DeserializeObject<VallalinResponseModel<VallalinDataItems<LocationOperator>>>(packet);
        return response.Data.Items;

    }
}
