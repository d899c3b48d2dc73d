/*
 * Lists the native cache calls as one C# interface. Entities follow one pattern: Add, Delete and
 * Update take JSON text, a single Get fills a managed struct through an out parameter, and a
 * plural Get returns a native pointer with an element count, the same pair that the marshalers'
 * GetArray and FreeArray accept. Each call except Finish and GetState reports through a Result.
 */
using System;
using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController.Interfaces
{
    /// <summary>
    /// Entry points of the native cache library (Linux64, Win64, Win86)
    /// </summary>
    public interface IDllImport
    {
        /// <summary>
        /// Start, Finish and GetState form the lifecycle; GetState answers with
        /// ICacheController.State rather than a Result.
        /// </summary>
        Result Start();
        Result SetServerIp(string ipString);
        Result GetServerIp(out string ipString);
        Result ClearAll();
        Result ClearAllExceptEvents();
        void Finish();
        ICacheController.State GetState();
        Result AddLocales(string json);
        Result GetLocale(out Locale locale, uint localeId);
        Result GetLocales(out IntPtr locale, out uint arraySize);
        /// <summary>
        /// The filtered overloads add a field name and a value, both passed as strings.
        /// </summary>
        Result GetLocales(out IntPtr locale, out uint arraySize, string fieldName, string value);
        Result AddOrganizations(string json);
        Result GetOrganization(out Organization organization, uint organizationId);
        Result GetOrganizations(out IntPtr organizations, out uint arraySize);
        Result GetOrganizations(out IntPtr organizations, out uint arraySize, string fieldName, string value);
        Result DeleteOrganization(string json);
        /// <summary>
        /// Update calls take JSON and also fill the out struct.
        /// </summary>
        Result UpdateOrganization(out Organization organization, string json);
        Result AddDomains(string json);
        Result GetDomain(out Domain domain, uint domainId);
        Result GetDomains(out IntPtr domains, out uint arraySize);
        Result GetDomains(out IntPtr domains, out uint arraySize, string fieldName, string value);
        Result DeleteDomain(string json);
        Result UpdateDomain(out Domain domain, string json);
        Result AddUsers(string json);
        Result GetUser(out User user, uint userId);
        Result GetUsers(out IntPtr users, out uint arraySize);
        Result GetUsers(out IntPtr users, out uint arraySize, string fieldName, string value);
        Result DeleteUser(string json);
        Result UpdateUser(out User user, string json);
        /// <summary>
        /// AddEvent and AddEvents are the only adders with out results: one Event, or a native
        /// array with its count.
        /// </summary>
        Result AddEvent(out Event @event, string json);
        Result AddEvents(out IntPtr events, out uint arraySize, string json);
        /// <summary>
        /// Events have no single-id getter; they are read by a uint time range here or as the
        /// affected set through GetAffectEvents.
        /// </summary>
        Result GetEvents(out IntPtr events, out uint arraySize, uint startTime, uint endTime);
        Result GetAffectEvents(out IntPtr events, out uint arraySize);
        Result ClearEventsBeforeDateExceptAffects(uint time);
        Result RemoveAffectFlag(out Event @event, string json);
        Result AddContractors(string json);
        Result GetContractor(out Contractor contractor, uint contractorId);
        Result GetContractors(out IntPtr contractors, out uint arraySize);
        Result GetContractors(out IntPtr contractors, out uint arraySize, string fieldName, string value);
        Result DeleteContractor(string json);
        Result UpdateContractor(out Contractor Contractor, string json);
        Result AddContracts(string json);
        Result GetContract(out Contract contract, uint contractId);
        Result GetContracts(out IntPtr contracts, out uint arraySize);
        Result GetContracts(out IntPtr contracts, out uint arraySize, string fieldName, string value);
        Result DeleteContract(string json);
        Result UpdateContract(out Contract contract, string json);
        /// <summary>
        /// Zones and sections have no Add call and are always scoped by deviceId; the uint ids are
        /// positional and ordered differently, zoneId, deviceId, sectionId here but sectionId,
        /// deviceId in GetSection, so a swap still compiles.
        /// </summary>
        Result GetZone(out Zone zone, uint zoneId, uint deviceId, uint sectionId);
        Result GetZones(out IntPtr zones, out uint arraySize, uint deviceId);
        Result GetZones(out IntPtr zones, out uint arraySize, string fieldName, string value, uint deviceId);
        Result GetZonesForSection(out IntPtr zones, out uint arraySize, uint deviceId, uint sectionId);
        /// <summary>
        /// In the filtered zone and section overloads fieldName and value come before the device
        /// and section ids.
        /// </summary>
        Result GetZonesForSection(out IntPtr zones, out uint arraySize, string fieldName, string value, uint deviceId, uint sectionId);
        Result DeleteZone(string json);
        Result UpdateZone(out Zone zone, string json);
        Result GetSection(out Section section, uint sectionId, uint deviceId);
        Result GetSections(out IntPtr sections, out uint arraySize, uint deviceId);
        Result GetSections(out IntPtr sections, out uint arraySize, string fieldName, string value, uint deviceId);
        Result DeleteSection(string json);
        Result UpdateSection(out Section section, string json);
        /// <summary>
        /// Devices have both a plural and a single adder, and their only update is UpdateDeviceFw.
        /// </summary>
        Result AddDevices(string json);
        Result AddDevice(string json);
        Result GetDevice(out Device device, uint deviceId);
        Result GetDevices(out IntPtr devices, out uint arraySize);
        Result GetDevices(out IntPtr devices, out uint arraySize, string fieldName, string value);
        Result DeleteDevice(string json);
        Result UpdateDeviceFw(out Device device, string json);
        Result AddSites(string json);
        Result GetSite(out Site site, uint siteId);
        /// <summary>
        /// Returns just two strings of a site through out parameters, without building a Site.
        /// </summary>
        Result GetSiteNameAndAddress(out string siteName, out string siteAddress, uint siteId);
        Result GetSites(out IntPtr sites, out uint arraySize);
        Result GetSites(out IntPtr sites, out uint arraySize, string fieldName, string value);
        Result DeleteSite(string json);
        Result UpdateSite(out Site site, string json);
    }
}
