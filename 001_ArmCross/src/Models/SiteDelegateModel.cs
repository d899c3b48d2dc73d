/*
 * Describes a delegation between two domains, identified by numeric ids with optional names.
 * ParseModels expects a VallalinResponseModel envelope whose Data holds an Items list. ParseModel
 * expects a bare delegate object with no envelope, so each parser must be given the packet shape
 * it matches.
 */
using ArmCross.Models;
using ArmCross.Services;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArmCross.Models
{
    public class SiteDelegateModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("domain_id")]
        public int DomainId { get; set; }

        /// <summary>
        /// Holds the delegated domain's numeric id; its name arrives separately under
        /// delegated_domain_name.
        /// </summary>
        [JsonProperty("delegated_domain")]
        public int DelegatedDomainId { get; set; }

        [JsonProperty("permissions")]
        public string Permissions { get; set; }

        [JsonProperty("delegated_domain_name", NullValueHandling = NullValueHandling.Ignore)]
        public string DelegatedDomainName { get; set; }

        [JsonProperty("domain")]
        public string DomainName { get; set; }

        public static List<SiteDelegateModel> ParseModels(string packet)
        {
            var vallalinResponse = JsonConvert.DeserializeObject<VallalinResponseModel<VallalinDataItems<SiteDelegateModel>>>(packet);
            var itemsParsed   = vallalinResponse.Data.Items;

            return itemsParsed;
        }

        public static SiteDelegateModel ParseModel(string packet)
        {
            var itemParsed = JsonConvert.DeserializeObject<SiteDelegateModel>(packet);            

            return itemParsed;
        }


     }
}
