/*
 * Describes the logged-in operator's own account from the server: id, name, domain, organization,
 * and the JSON roles value read as RolesEnum.
 */
using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// The logged-in operator and his roles (ROLES_GET)
    /// </summary>
    public class RolesModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("domain_id")]
        public uint DomainId { get; set; }

        [JsonProperty("org_id")]
        public uint OrgId { get; set; }

        [JsonProperty("roles")]
        public RolesEnum Roles { get; set; }
    }
}
