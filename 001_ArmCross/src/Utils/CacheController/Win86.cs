/*
 * Binds the entry points of one native cache library to managed calls and exposes them through
 * IDllImport from a single lazily created instance. Each record type follows the same shape:
 * internal static externs using the Cdecl convention, and public one-line wrappers that add the
 * UTF-16 length of every string argument. Single records come back through custom marshalers named
 * by type string. Lists come back as a raw native pointer plus an element count. The constructor,
 * reached only through GetInstance, gives each marshaler the library's release entry points for
 * its record type.
 */
using System.Runtime.InteropServices;
using ArmCross.Utils.CacheController.Interfaces;
using ArmCross.Utils.CacheController.Marshalers;
using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController;
/// <summary>
/// The constructor is protected, so outside code gets the object only through GetInstance. The
/// externs are static, so the instance serves the IDllImport interface and the one-time marshaler
/// setup.
/// </summary>
internal class Win86 : IDllImport {
    /// <summary>
    /// A bare file name, so the runtime looks for it along its usual native library search paths.
    /// Every extern below binds to this one library, which is loaded when the first of them is
    /// called.
    /// </summary>
    private const string LIB_PATH = "CacheLib.dll";

    /// <summary>
    /// Each Init call receives this library's single-record and array release functions for its
    /// type, as delegates made from the static externs. DeviceUserMarshaler and LocationMarshaler
    /// receive null for both, so no release function from this class is attached to those two.
    /// </summary>
    protected Win86() {
        // initialize submodules
        OrganizationMarshaler.Init(DoFreeOrganization, DoFreeOrganizationsArray);
        DomainMarshaler.Init(DoFreeDomain, DoFreeDomainsArray);
        UserMarshaler.Init(DoFreeUser, DoFreeUsersArray);
        EventMarshaler.Init(DoFreeEvent, DoFreeEventsArray);
        ContractorMarshaler.Init(DoFreeContractor, DoFreeContractorsArray);
        ContractMarshaler.Init(DoFreeContract, DoFreeContractsArray);
        ZoneMarshaler.Init(DoFreeZone, DoFreeZonesArray);
        SectionMarshaler.Init(DoFreeSection, DoFreeSectionsArray);
        DeviceUserMarshaler.Init(null, null);
        DeviceMarshaler.Init(DoFreeDevice, DoFreeDevicesArray);
        LocationMarshaler.Init(null, null);
        SiteMarshaler.Init(DoFreeSite, DoFreeSitesArray);
        LocaleMarshaler.Init(DoFreeLocale, DoFreeLocalesArray);
    }

    /// <summary>
    /// Null until the first GetInstance call, then kept for the rest of the process; static, so
    /// every caller shares it.
    /// </summary>
    private static Win86? staticInstance;

    /// <summary>
    /// Creates the instance on the first call and returns that same one afterwards. The assignment
    /// inside return both stores and yields the new object, so the first caller gets the same
    /// reference as later callers.
    /// </summary>
    public static IDllImport GetInstance() {
        if (staticInstance == null)
            return staticInstance = new Win86();
        else
            return staticInstance;
    }

    /// <summary>
    /// Externs are internal and prefixed Do, and each public wrapper forwards to one of them. The
    /// EntryPoint string, not the C# method name, selects the exported symbol. Renaming a method
    /// leaves the binding alone, but editing the string changes which native function is called.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "launchCache", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoStart();
    /// <summary>
    /// LPWStr passes the string as a null-terminated UTF-16 buffer. stringSize carries its length
    /// in UTF-16 code units, not in bytes.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "setServerIp", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoSetServerIp([MarshalAs(UnmanagedType.LPWStr)] string ipString, uint stringSize);
    /// <summary>
    /// The returned wide string is copied into a managed string when the call comes back.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getServerIp", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetServerIp([MarshalAs(UnmanagedType.LPWStr)] out string ipString);
    public Result Start() => DoStart();
    /// <summary>
    /// The length is ipString.Length, so a 9-character string sends 9. A null argument throws
    /// NullReferenceException on .Length before the library is reached.
    /// </summary>
    public Result SetServerIp(string ipString) => DoSetServerIp(ipString, (uint)ipString.Length);
    public Result GetServerIp(out string ipString) => DoGetServerIp(out ipString);


    [DllImport(LIB_PATH, EntryPoint = "clearAll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoClearAll();
    [DllImport(LIB_PATH, EntryPoint = "clearAllExceptEvents", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoClearAllExceptEvents();
    /// <summary>
    /// Returns the interface's State enum directly, with no Result, so the native return value is
    /// read with that enum's underlying type.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getState", CallingConvention = CallingConvention.Cdecl)]
    internal static extern ICacheController.State DoGetState();
    [DllImport(LIB_PATH, EntryPoint = "getLaunchCacheResult", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetLaunchCacheResult();
    /// <summary>
    /// This is the only entry point here that returns nothing, so Finish gives the caller no status
    /// to check.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "exitCache", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DoFinish();
    public Result ClearAll() => DoClearAll();
    public Result ClearAllExceptEvents() => DoClearAllExceptEvents();
    public void Finish() => DoFinish();
    public ICacheController.State GetState() => DoGetState();


    /// <summary>
    /// The library receives a JSON text and returns only a Result; nothing comes back to describe
    /// what was stored.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addLocales", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddLocales([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    /// <summary>
    /// The runtime finds LocaleMarshaler from the full type name in MarshalType and uses it to turn
    /// the returned native pointer into a Locale. The name is resolved as a string, so moving or
    /// renaming that class goes unnoticed when compiling and fails only when this call is made.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getLocale", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetLocale([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.LocaleMarshaler")] out Locale locale, uint localeId);
    /// <summary>
    /// Lists come back unconverted: a pointer to the native array and its element count. Nothing in
    /// this class converts or releases it. freeLocalesArray takes that same pointer and count.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getLocales", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetLocales(out nint locales, out uint arraySize);
    /// <summary>
    /// This overload shares the C# name but binds a separate export, getLocalesWithParams. It adds
    /// a field name and a value, each followed by its length.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getLocalesWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetLocales(out nint locales, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize);
    /// <summary>
    /// The single and array release entry points are handed to LocaleMarshaler in the constructor.
    /// The array form needs the count that came back with the array.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "freeLocale", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeLocale(nint localePtr);
    [DllImport(LIB_PATH, EntryPoint = "freeLocalesArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeLocalesArray(nint array, uint arraySize);
    /// <summary>
    /// stringSize is json.Length in UTF-16 units: "[]" sends 2, an empty string sends 0, and one
    /// character outside the Basic Multilingual Plane adds 2. A null json throws
    /// NullReferenceException here, before the native call.
    /// </summary>
    public Result AddLocales(string json) => DoAddLocales(json, (uint)json.Length);
    public Result GetLocale(out Locale locale, uint localeId) => DoGetLocale(out locale, localeId);
    public Result GetLocales(out nint locale, out uint arraySize) => DoGetLocales(out locale, out arraySize);
    /// <summary>
    /// Both lengths come from the managed strings, so fieldName "name" with value "x" sends sizes 4
    /// and 1 next to the two buffers.
    /// </summary>
    public Result GetLocales(out nint locale, out uint arraySize, string fieldName, string value) => DoGetLocales(out locale, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length);

    /// <summary>
    /// Organizations have the full set of exports: bulk add from JSON, get by id, list, filtered
    /// list, delete, update, and two release functions.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addOrganizations", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddOrganizations([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "getOrganization", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetOrganization([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.OrganizationMarshaler")] out Organization organization, uint organizationId);
    [DllImport(LIB_PATH, EntryPoint = "getOrganizations", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetOrganizations(out nint organizations, out uint arraySize);
    [DllImport(LIB_PATH, EntryPoint = "getOrganizationsWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetOrganizations(out nint organizations, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize);
    /// <summary>
    /// Deletion takes a JSON text rather than an id, unlike the single-record getter.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "deleteOrganization", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoDeleteOrganization([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    /// <summary>
    /// One call sends the JSON and receives the resulting Organization back through
    /// OrganizationMarshaler.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "updateOrganization", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoUpdateOrganization([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.OrganizationMarshaler")] out Organization organization, [MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "freeOrganization", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeOrganization(nint organizationPtr);
    [DllImport(LIB_PATH, EntryPoint = "freeOrganizationsArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeOrganizationsArray(nint array, uint arraySize);
    public Result AddOrganizations(string json) => DoAddOrganizations(json, (uint)json.Length);
    /// <summary>
    /// The id crosses as a uint, so it holds values from 0 up to uint.MaxValue and has no negative
    /// form.
    /// </summary>
    public Result GetOrganization(out Organization organization, uint organizationId) => DoGetOrganization(out organization, organizationId);
    public Result GetOrganizations(out nint organizations, out uint arraySize) => DoGetOrganizations(out organizations, out arraySize);
    public Result GetOrganizations(out nint organizations, out uint arraySize, string fieldName, string value) => DoGetOrganizations(out organizations, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length);
    public Result DeleteOrganization(string json) => DoDeleteOrganization(json, (uint)json.Length);
    /// <summary>
    /// The out record comes from the same marshaler as GetOrganization, so it takes the same
    /// conversion path.
    /// </summary>
    public Result UpdateOrganization(out Organization organization, string json) => DoUpdateOrganization(out organization, json, (uint)json.Length);

    /// <summary>
    /// Domains repeat the organization pattern exactly, with DomainMarshaler handling single
    /// records and the two domain release functions passed to it in the constructor.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addDomains", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddDomains([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "getDomain", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetDomain([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.DomainMarshaler")] out Domain domain, uint domainId);
    [DllImport(LIB_PATH, EntryPoint = "getDomains", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetDomains(out nint domains, out uint arraySize);
    [DllImport(LIB_PATH, EntryPoint = "getDomainsWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetDomains(out nint domains, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize);
    [DllImport(LIB_PATH, EntryPoint = "deleteDomain", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoDeleteDomain([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "updateDomain", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoUpdateDomain([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.DomainMarshaler")] out Domain domain, [MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "freeDomain", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeDomain(nint domainPtr);
    [DllImport(LIB_PATH, EntryPoint = "freeDomainsArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeDomainsArray(nint array, uint arraySize);
    public Result AddDomains(string json) => DoAddDomains(json, (uint)json.Length);
    public Result GetDomain(out Domain domain, uint domainId) => DoGetDomain(out domain, domainId);
    public Result GetDomains(out nint domains, out uint arraySize) => DoGetDomains(out domains, out arraySize);
    /// <summary>
    /// Filtered list: the field name and the value go through as separate UTF-16 buffers, each with
    /// its own length.
    /// </summary>
    public Result GetDomains(out nint domains, out uint arraySize, string fieldName, string value) => DoGetDomains(out domains, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length);
    public Result DeleteDomain(string json) => DoDeleteDomain(json, (uint)json.Length);
    public Result UpdateDomain(out Domain domain, string json) => DoUpdateDomain(out domain, json, (uint)json.Length);

    /// <summary>
    /// Users repeat the same pattern, with UserMarshaler converting single records from getUser and
    /// updateUser.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addUsers", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddUsers([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "getUser", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetUser([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.UserMarshaler")] out User user, uint userId);
    [DllImport(LIB_PATH, EntryPoint = "getUsers", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetUsers(out nint users, out uint arraySize);
    [DllImport(LIB_PATH, EntryPoint = "getUsersWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetUsers(out nint users, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize);
    [DllImport(LIB_PATH, EntryPoint = "deleteUser", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoDeleteUser([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "updateUser", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoUpdateUser([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.UserMarshaler")] out User user, [MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "freeUser", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeUser(nint userPtr);
    [DllImport(LIB_PATH, EntryPoint = "freeUsersArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeUsersArray(nint array, uint arraySize);
    public Result AddUsers(string json) => DoAddUsers(json, (uint)json.Length);
    public Result GetUser(out User user, uint userId) => DoGetUser(out user, userId);
    public Result GetUsers(out nint users, out uint arraySize) => DoGetUsers(out users, out arraySize);
    public Result GetUsers(out nint users, out uint arraySize, string fieldName, string value) => DoGetUsers(out users, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length);
    public Result DeleteUser(string json) => DoDeleteUser(json, (uint)json.Length);
    public Result UpdateUser(out User user, string json) => DoUpdateUser(out user, json, (uint)json.Length);

    /// <summary>
    /// Events differ from the other types: adding a single event returns the stored Event through
    /// EventMarshaler, and no delete or update exports are bound for events here.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addEvent", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddEvent([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.EventMarshaler")] out Structures.Event @event, [MarshalAs(UnmanagedType.LPWStr)] string json, uint jsonSize);
    /// <summary>
    /// Bulk add returns the added events as a raw array plus count, the same form the list getters
    /// use.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addEvents", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddEvents(out nint events, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string json, uint jsonSize);
    /// <summary>
    /// startTime and endTime cross as plain uints and nothing here converts them. Callers must pass
    /// values in the unit the library expects.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getEvents", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetEvents(out nint events, out uint arraySize, uint startTime, uint endTime);
    /// <summary>
    /// Takes no filter arguments; the export alone decides which events it returns.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getAffectEvents", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetAffectEvents(out nint events, out uint arraySize);
    /// <summary>
    /// Only a single uint bound crosses the boundary; which events are removed is decided inside
    /// the library.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "clearEventsBeforeDateExceptAffects", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoClearEventsBeforeDateExceptAffects(uint time);
    /// <summary>
    /// Sends a JSON text and receives an Event back through EventMarshaler in the same call.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "removeAffectFlag", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoRemoveAffectFlag([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.EventMarshaler")] out Structures.Event @event, [MarshalAs(UnmanagedType.LPWStr)] string json, uint jsonSize);
    [DllImport(LIB_PATH, EntryPoint = "freeEvent", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeEvent(nint eventPtr);
    [DllImport(LIB_PATH, EntryPoint = "freeEventsArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeEventsArray(nint array, uint arraySize);
    public Result AddEvent(out Structures.Event @event, string json) => DoAddEvent(out @event, json, (uint)json.Length);
    /// <summary>
    /// Returns the array pointer and count unchanged; the caller handles them like any other event
    /// list.
    /// </summary>
    public Result AddEvents(out nint events, out uint arraySize, string json) => DoAddEvents(out events, out arraySize, json, (uint)json.Length);
    public Result GetEvents(out nint events, out uint arraySize, uint startTime, uint endTime) => DoGetEvents(out events, out arraySize, startTime, endTime);
    public Result GetAffectEvents(out nint events, out uint arraySize) => DoGetAffectEvents(out events, out arraySize);
    public Result ClearEventsBeforeDateExceptAffects(uint time) => DoClearEventsBeforeDateExceptAffects(time);
    public Result RemoveAffectFlag(out Structures.Event @event, string json) => DoRemoveAffectFlag(out @event, json, (uint)json.Length);

    /// <summary>
    /// Contractors follow the organization pattern, with ContractorMarshaler converting single
    /// records.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addContractors", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddContractors([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "getContractor", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetContractor([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.ContractorMarshaler")] out Contractor contractor, uint contractorId);
    [DllImport(LIB_PATH, EntryPoint = "getContractors", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetContractors(out nint contractors, out uint arraySize);
    [DllImport(LIB_PATH, EntryPoint = "getContractorsWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetContractors(out nint contractors, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize);
    [DllImport(LIB_PATH, EntryPoint = "deleteContractor", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoDeleteContractor([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "updateContractor", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoUpdateContractor([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.ContractorMarshaler")] out Contractor contractor, [MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "freeContractor", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeContractor(nint contractorPtr);
    [DllImport(LIB_PATH, EntryPoint = "freeContractorsArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeContractorsArray(nint array, uint arraySize);
    public Result AddContractors(string json) => DoAddContractors(json, (uint)json.Length);
    public Result GetContractor(out Contractor contractor, uint contractorId) => DoGetContractor(out contractor, contractorId);
    public Result GetContractors(out nint contractors, out uint arraySize) => DoGetContractors(out contractors, out arraySize);
    public Result GetContractors(out nint contractors, out uint arraySize, string fieldName, string value) => DoGetContractors(out contractors, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length);
    public Result DeleteContractor(string json) => DoDeleteContractor(json, (uint)json.Length);
    /// <summary>
    /// The parameter named Contractor hides the type name inside this expression and serves only as
    /// the out target.
    /// </summary>
    public Result UpdateContractor(out Contractor Contractor, string json) => DoUpdateContractor(out Contractor, json, (uint)json.Length);

    /// <summary>
    /// Contracts follow the same pattern with ContractMarshaler.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addContracts", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddContracts([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "getContract", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetContract([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.ContractMarshaler")] out Contract contract, uint ContractId);
    [DllImport(LIB_PATH, EntryPoint = "getContracts", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetContracts(out nint contracts, out uint arraySize);
    [DllImport(LIB_PATH, EntryPoint = "getContractsWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetContracts(out nint contracts, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize);
    [DllImport(LIB_PATH, EntryPoint = "deleteContract", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoDeleteContract([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "updateContract", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoUpdateContract([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.ContractMarshaler")] out Contract contract, [MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "freeContract", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeContract(nint contractPtr);
    [DllImport(LIB_PATH, EntryPoint = "freeContractsArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeContractsArray(nint array, uint arraySize);
    public Result AddContracts(string json) => DoAddContracts(json, (uint)json.Length);
    public Result GetContract(out Contract contract, uint contractId) => DoGetContract(out contract, contractId);
    public Result GetContracts(out nint contracts, out uint arraySize) => DoGetContracts(out contracts, out arraySize);
    public Result GetContracts(out nint contracts, out uint arraySize, string fieldName, string value) => DoGetContracts(out contracts, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length);
    public Result DeleteContract(string json) => DoDeleteContract(json, (uint)json.Length);
    public Result UpdateContract(out Contract contract, string json) => DoUpdateContract(out contract, json, (uint)json.Length);

    /// <summary>
    /// Zones have no add export bound here and are scoped by device: a single zone is looked up by
    /// zone, device and section ids together, passed in that order.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getZone", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetZone([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.ZoneMarshaler")] out Zone zone, uint zoneId, uint deviceId, uint sectionId);
    /// <summary>
    /// Lists every zone for one device; getZonesForSection narrows the list further by section.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getZones", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetZones(out nint zones, out uint arraySize, uint deviceId);
    [DllImport(LIB_PATH, EntryPoint = "getZonesForSection", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetZonesForSection(out nint zones, out uint arraySize, uint deviceId, uint sectionId);
    /// <summary>
    /// deviceId comes after the filter strings. Native arguments are matched by position, not name,
    /// so the extern order has to mirror the export's signature.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getZonesWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetZones(out nint zones, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize, uint deviceId);
    [DllImport(LIB_PATH, EntryPoint = "getZonesForSectionWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetZonesForSection(out nint zones, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize, uint deviceId, uint sectionId);
    [DllImport(LIB_PATH, EntryPoint = "deleteZone", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoDeleteZone([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "updateZone", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoUpdateZone([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.ZoneMarshaler")] out Zone zone, [MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "freeZone", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeZone(nint zonePtr);
    [DllImport(LIB_PATH, EntryPoint = "freeZonesArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeZonesArray(nint array, uint arraySize);
    public Result GetZone(out Zone zone, uint zoneId, uint deviceId, uint sectionId) => DoGetZone(out zone, zoneId, deviceId, sectionId);
    public Result GetZones(out nint zones, out uint arraySize, uint deviceId) => DoGetZones(out zones, out arraySize, deviceId);
    /// <summary>
    /// Example: fieldName "id", value "7", deviceId 3 sends ("id", 2, "7", 1, 3) to
    /// getZonesWithParams.
    /// </summary>
    public Result GetZones(out nint zones, out uint arraySize, string fieldName, string value, uint deviceId) => DoGetZones(out zones, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length, deviceId);
    public Result GetZonesForSection(out nint zones, out uint arraySize, uint deviceId, uint sectionId) => DoGetZonesForSection(out zones, out arraySize, deviceId, sectionId);
    /// <summary>
    /// Same argument layout as the device-level filter, with sectionId added last.
    /// </summary>
    public Result GetZonesForSection(out nint zones, out uint arraySize, string fieldName, string value, uint deviceId, uint sectionId) => DoGetZonesForSection(out zones, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length, deviceId, sectionId);
    public Result DeleteZone(string json) => DoDeleteZone(json, (uint)json.Length);
    public Result UpdateZone(out Zone zone, string json) => DoUpdateZone(out zone, json, (uint)json.Length);

    /// <summary>
    /// Sections, like zones, are read per device and have no add export here. A single section
    /// needs sectionId first, then deviceId, which is the reverse of the zone getter's trailing
    /// order.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getSection", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetSection([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.SectionMarshaler")] out Section section, uint sectionId, uint deviceId);
    [DllImport(LIB_PATH, EntryPoint = "getSections", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetSections(out nint sections, out uint arraySize, uint deviceId);
    [DllImport(LIB_PATH, EntryPoint = "getSectionsWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetSections(out nint sections, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize, uint deviceId);
    [DllImport(LIB_PATH, EntryPoint = "deleteSection", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoDeleteSection([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "updateSection", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoUpdateSection([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.SectionMarshaler")] out Section section, [MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "freeSection", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeSection(nint SectionPtr);
    [DllImport(LIB_PATH, EntryPoint = "freeSectionsArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeSectionsArray(nint array, uint arraySize);
    public Result GetSection(out Section section, uint sectionId, uint deviceId) => DoGetSection(out section, sectionId, deviceId);
    public Result GetSections(out nint sections, out uint arraySize, uint deviceId) => DoGetSections(out sections, out arraySize, deviceId);
    public Result GetSections(out nint sections, out uint arraySize, string fieldName, string value, uint deviceId) => DoGetSections(out sections, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length, deviceId);
    public Result DeleteSection(string json) => DoDeleteSection(json, (uint)json.Length);
    public Result UpdateSection(out Section section, string json) => DoUpdateSection(out section, json, (uint)json.Length);

    /// <summary>
    /// Devices have both a bulk add and a single add, each taking a JSON text and returning only a
    /// Result.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addDevices", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddDevices([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "addDevice", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddDevice([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "getDevice", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetDevice([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.DeviceMarshaler")] out Device device, uint deviceId);
    [DllImport(LIB_PATH, EntryPoint = "getDevices", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetDevices(out nint devices, out uint arraySize);
    [DllImport(LIB_PATH, EntryPoint = "getDevicesWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetDevices(out nint devices, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize);
    [DllImport(LIB_PATH, EntryPoint = "deleteDevice", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoDeleteDevice([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    /// <summary>
    /// Bound to updateDeviceFw. The different casing in the C# name has no effect, because
    /// EntryPoint decides the symbol.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "updateDeviceFw", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoUpdateDeviceFW([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.DeviceMarshaler")] out Device device, [MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "freeDevice", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeDevice(nint devicePtr);
    [DllImport(LIB_PATH, EntryPoint = "freeDevicesArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeDevicesArray(nint array, uint arraySize);
    public Result AddDevices(string json) => DoAddDevices(json, (uint)json.Length);
    public Result AddDevice(string json) => DoAddDevice(json, (uint)json.Length);
    public Result GetDevice(out Device device, uint deviceId) => DoGetDevice(out device, deviceId);
    public Result GetDevices(out nint devices, out uint arraySize) => DoGetDevices(out devices, out arraySize);
    public Result GetDevices(out nint devices, out uint arraySize, string fieldName, string value) => DoGetDevices(out devices, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length);
    public Result DeleteDevice(string json) => DoDeleteDevice(json, (uint)json.Length);
    /// <summary>
    /// Returns the resulting Device through DeviceMarshaler, the same conversion GetDevice uses.
    /// </summary>
    public Result UpdateDeviceFw(out Device device, string json) => DoUpdateDeviceFW(out device, json, (uint)json.Length);


    /// <summary>
    /// Sites follow the organization pattern, plus one narrower lookup that returns only two
    /// strings.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "addSites", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoAddSites([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "getSite", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetSite([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.SiteMarshaler")] out Site site, uint siteId);
    /// <summary>
    /// Returns two separate strings, each copied into a managed string on return, without going
    /// through SiteMarshaler or building a Site.
    /// </summary>
    [DllImport(LIB_PATH, EntryPoint = "getSiteNameAndAddress", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetSiteNameAndAddress([MarshalAs(UnmanagedType.LPWStr)] out string siteName, [MarshalAs(UnmanagedType.LPWStr)] out string siteAddress, uint siteId);
    [DllImport(LIB_PATH, EntryPoint = "getSites", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetSites(out nint sites, out uint arraySize);
    [DllImport(LIB_PATH, EntryPoint = "getSitesWithParams", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoGetSites(out nint sites, out uint arraySize, [MarshalAs(UnmanagedType.LPWStr)] string fieldName, uint fieldNameSize, [MarshalAs(UnmanagedType.LPWStr)] string value, uint valueSize);
    [DllImport(LIB_PATH, EntryPoint = "deleteSite", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoDeleteSite([MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "updateSite", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoUpdateSite([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ArmCross.Utils.CacheController.Marshalers.SiteMarshaler")] out Site site, [MarshalAs(UnmanagedType.LPWStr)] string jsonString, uint stringSize);
    [DllImport(LIB_PATH, EntryPoint = "freeSite", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeSite(nint sitePtr);
    [DllImport(LIB_PATH, EntryPoint = "freeSitesArray", CallingConvention = CallingConvention.Cdecl)]
    internal static extern Result DoFreeSitesArray(nint array, uint arraySize);
    public Result AddSites(string json) => DoAddSites(json, (uint)json.Length);
    public Result GetSite(out Site site, uint siteId) => DoGetSite(out site, siteId);
    /// <summary>
    /// Both out strings are filled by the single native call; siteId is the only input.
    /// </summary>
    public Result GetSiteNameAndAddress(out string siteName, out string siteAddress, uint siteId) => DoGetSiteNameAndAddress(out siteName, out siteAddress, siteId);
    public Result GetSites(out nint sites, out uint arraySize) => DoGetSites(out sites, out arraySize);
    public Result GetSites(out nint sites, out uint arraySize, string fieldName, string value) => DoGetSites(out sites, out arraySize, fieldName, (uint)fieldName.Length, value, (uint)value.Length);
    public Result DeleteSite(string json) => DoDeleteSite(json, (uint)json.Length);
    public Result UpdateSite(out Site site, string json) => DoUpdateSite(out site, json, (uint)json.Length);
}
