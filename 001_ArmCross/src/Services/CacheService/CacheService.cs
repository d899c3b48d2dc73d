using Newtonsoft.Json.Linq;
using ArmCross.Utils.CacheController;

namespace ArmCross.Services.CacheService
{
    /// <summary>
    /// Holds the local cache (libCacheLib through CacheController) and feeds it the server's packets
    /// </summary>
    public class CacheService
    {
        public CacheController CacheController { get; private set; }

        private bool launched;

        public CacheService()
        {
            CacheController = new CacheController();
        }

        /// <summary>
        /// Called on every connect: starts the cache once, then tells it the server's address
        /// </summary>
        public void SetSession(string ip)
        {
            Launch();
            CacheController.SetServerIp(ip);
        }

        /// <summary>
        /// Starts the cache once (the login window may clear it before the first session)
        /// </summary>
        public void Launch()
        {
            if (launched) return;
            CacheController.LaunchCache();
            launched = true;
        }

        /// <summary>
        /// Puts a server packet (the raw JSON) into the cache by its query. Every change goes through the
        /// cache worker's queue, so the packets reach the cache in the order they came.
        /// </summary>
        public void AddPacket(string query, string packet)
        {
            if (!launched) return; // the cache starts with the session (SetSession)
            CacheController c = CacheController;
            switch (query)
            {
                case "LOCALES": c.AddLocales(packet); break;
                case "ORGS": c.AddOrganizations(packet); break;
                case "ORG_UPD": c.AddAction(() => c.UpdateOrganization(packet)); break;
                case "ORG_RMV": c.DeleteOrganization(packet); break;
                case "DOMAINS": c.AddDomains(packet); break;
                case "DOMAIN_UPD": c.AddAction(() => c.UpdateDomain(packet)); break;
                case "DOMAIN_RMV": c.DeleteDomain(packet); break;
                case "OPERATORS": c.AddUsers(packet); break;
                case "OPERATOR_UPD": c.AddAction(() => c.UpdateUser(packet)); break;
                case "OPERATOR_RMV": c.DeleteUser(packet); break;
                case "CONTRACTORS": c.AddContractors(packet); break;
                case "CONTRACTOR_UPD": c.AddAction(() => c.UpdateContractor(packet)); break;
                case "CONTRACTOR_RMV": c.DeleteContractor(packet); break;
                case "CONTRACTS": c.AddContracts(packet); break;
                case "CONTRACT_UPD": c.AddAction(() => c.UpdateContract(packet)); break;
                case "CONTRACT_RMV": c.DeleteContract(packet); break;
                case "DEVICES": c.AddDevices(packet); break;
                case "DEVICE_ADD": c.AddDevice(packet); break;
                case "DEVICE_RMV": c.DeleteDevice(packet); break;
                case "DEVICE_FW_UPD": c.AddAction(() => c.UpdateDeviceFW(packet)); break;
                case "SECTION_ZONE_UPD":
                    // zone 0: the section itself
                    if ((uint?)JObject.Parse(packet)["data"]?["zone"] > 0) c.AddAction(() => c.UpdateZone(packet));
                    else c.AddAction(() => c.UpdateSection(packet));
                    break;
                case "SECTION_ZONE_RMV": c.DeleteZone(packet); break;
                case "SITES": c.AddSites(packet); break;
                case "SITE_UPD": c.AddAction(() => c.UpdateSite(packet)); break;
                case "SITE_RMV": c.DeleteSite(packet); break;
                case "EVENTS": c.AddAction(() => c.AddEvents(packet)); break;
                case "EVENT": c.AddAction(() => c.AddEvent(packet)); break;
                case "AFFECT_RMV": c.AddAction(() => c.RemoveAffectFlag(packet)); break;
            }
        }
    }
}
