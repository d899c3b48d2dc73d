/*
 * Carries optional extra details for a site, read from JSON keys in PascalCase except rtsplink.
 * These are image and plan lists sharing the SiteImage shape, free-text fields, responsible
 * contacts and up to four RTSP links. The constructor gives both image lists empty defaults, so a
 * packet without those keys still yields usable lists.
 */
using DynamicData.Binding;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ArmCross.Models
{
    public class SiteExtraModel
    {
        [JsonProperty("Images")]
        public List<SiteImage> Images { get; set; }

        [JsonProperty("Plans")]
        public List<SiteImage> Plans { get; set; }

        [JsonProperty("AdditionalInfo", NullValueHandling = NullValueHandling.Ignore)]
        public string AdditionalInfo { get; set; }

        [JsonProperty("OwnerPhone", NullValueHandling = NullValueHandling.Ignore)]
        public string OwnerPhone { get; set; }

        [JsonProperty("CardHeader", NullValueHandling = NullValueHandling.Ignore)]
        public string CardHeader { get; set; }

        
        /// <summary>
        /// ObservableCollection raises change notifications for bound views; with no default, it
        /// stays null when the key is absent or null.
        /// </summary>
        [JsonProperty("Responsibles", NullValueHandling = NullValueHandling.Ignore)]
        public ObservableCollection<Responsible> Responsibles { get; set; }


        [JsonProperty("rtsplink", NullValueHandling = NullValueHandling.Ignore)]
        public RtspLink RtspLink { get; set; }

        public SiteExtraModel()
        {
            // An explicit null for Images or Plans still replaces these defaults, since those
            // properties do not ignore nulls.
            Images = new List<SiteImage>();
            Plans  = new List<SiteImage>();
        }

    }

    public class SiteImage
    {
        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("URL")]
        public string URL { get; set; }
    }

    public class Responsible
    {
        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Phone")]
        public string Phone { get; set; }

        [JsonProperty("Contacts")]
        public string Contacts { get; set; }
    }
   
    public class RtspLink
    {
        [JsonProperty("link0")]
        public string Link0 { get; set; }

        [JsonProperty("link1")]
        public string Link1 { get; set; }

        [JsonProperty("link2")]
        public string Link2 { get; set; }

        [JsonProperty("link3")]
        public string Link3 { get; set; }


    }

    
}
