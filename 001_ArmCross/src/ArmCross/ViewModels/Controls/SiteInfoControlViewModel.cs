/*
 * Gives a site card its text fields. Each one is worked out again from the SiteModel and from
 * App.DataService's directories and districts every time it is read, because nothing is cached.
 */
using ArmCross.Models;
using System.Linq;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Данные объекта в карточке (SiteInfoControl) и в её отчёте
    /// </summary>
    public class SiteInfoControlViewModel : ViewModelBase
    {
        public SiteModel Site { get; set; }

        public string Device => GetDevice();
        public string Address => GetAddress();
        public string SiteType => GetSiteType();
        /// <summary>
        /// A category is a directory entry whose code name starts with "site_categories". Entries
        /// with no code name are skipped, and no match gives null.
        /// </summary>
        public string Category => App.DataService.Directories.FirstOrDefault(r => r.Id == Site.Category && r.CodeName != null && r.CodeName.StartsWith("site_categories"))?.Value;
        public string District => App.DataService.Districts?.FirstOrDefault(d => d.Id == Site.DistrictId)?.Name;

        public SiteInfoControlViewModel(SiteModel site)
        {
            Site = site;
        }

        public string GetDevice()
        {
            // The names of the site's devices, joined with ", ". A site with no devices gives an
            // empty string.
            return string.Join(", ", Site.Devices.Select(d => d.Name));
        }

        public string GetAddress()
        {
            return Site.AddressText ?? "";
        }

        public string GetSiteType()
        {
            // Site types are directory entries of Type 2. An unknown type gives "" here, while
            // Category and District give null.
            return App.DataService.Directories.FirstOrDefault(r => r.Type == 2 && r.Id == Site.Type)?.Value ?? "";
        }
    }
}
