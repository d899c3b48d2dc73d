/*
 * Converts interop structures into the application's model objects. GetArrayFromPtr and
 * PtrToNullable copy unmanaged memory into managed structures. The To...Model methods map each
 * structure's fields, turn missing nullable values into defaults and turn nested structures into
 * nested models, so a Site becomes a SiteModel holding devices, sections, zones and device users.
 * Each To...Model method returns null for null input. ToModels converts a whole array by giving
 * each element a ToModelVisitior, whose Visit overloads call the matching conversion and cast the
 * result to the requested model type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

using ArmCross.Models;
using ArmCross.Models.AddressModel;
using ArmCross.Models.ContractModel;
using ArmCross.Models.OrganizationModel;
using ArmCross.Models.PersonModel;

using ArmCross.Utils.CacheController.Interfaces;
using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController
{
    /// <summary>
    /// Static and top-level, so the To...Model methods declared with this can also be called as
    /// extension methods on the interop types.
    /// </summary>
    static class StructHelper
    {
        /// <summary>
        /// Copies size consecutive structures at arrayPtr into a new managed array, stepping by
        /// Marshal.SizeOf&lt;T&gt;(). For example, with a 24-byte T and size 3 it reads at offsets
        /// 0, 24 and 48. A size of 0 gives an empty array without reading memory.
        /// </summary>
        public static T[] GetArrayFromPtr<T> (IntPtr arrayPtr, uint size, bool isNeedToFree)
        {
            T[] structArray = new T[size];

            nint currentPtr = arrayPtr;
            for (uint i = 0; i < size ; i++)
            {
                structArray[i] = Marshal.PtrToStructure<T>(currentPtr);
                // Once the managed copy exists, the native memory owned by this element's fields,
                // such as marshaled strings, is released, so the unmanaged elements must not be
                // read again afterwards.
                Marshal.DestroyStructure(currentPtr, typeof(T));
                currentPtr += Marshal.SizeOf<T>(); 
            }
            // The block itself is released with the COM task allocator only when the caller passes
            // true, which requires that it was allocated with that allocator; otherwise the caller
            // keeps ownership of it.
            if (isNeedToFree) Marshal.FreeCoTaskMem(arrayPtr);
            return structArray;
        }

        /// <summary>
        /// Returns null for a zero pointer and otherwise a managed copy of the structure. Nothing
        /// is destroyed or freed here, so the caller still owns the native memory.
        /// </summary>
        public static T? PtrToNullable<T>(IntPtr ptr) where T : struct
        {
            return ptr == IntPtr.Zero ? null : Marshal.PtrToStructure<T>(ptr);
        }

        /// <summary>
        /// Field-for-field copy. ToOrganizationModel uses it for the organization's contact, so a
        /// missing contact leaves OrganizationModel.Person null.
        /// </summary>
        public static PersonModel? ToPersonModel(Person person)
        {
            if (person == null) return null;

            return new PersonModel() {  Id = person.id,
                                        Name = person.name,
                                        Phone = person.phone,
                                        Email = person.email,
                                        Postal = person.postal};
        }

        public static LocaleModel? ToLocaleModel(this Locale locale)
        {
            if (locale == null) return null;

            return new LocaleModel() {  Id = (int)locale.id, 
                                        Iso = locale.iso,
                                        Description = locale.description};
        }

        public static OrganizationModel? ToOrganizationModel(this Organization? organization)
        {
            if (organization == null) return null;

            // A missing locale gives LocaleId 0 rather than null, and the address value is passed
            // through unchanged.
            return new OrganizationModel()                  {
                                                                Id = organization.id, 
                                                                Inn = organization.inn, 
                                                                LocaleId = organization.locale != null ? organization.locale.id : 0, 
                                                                OffName = organization.officialName,
                                                                ShortName = organization.shortName,
                                                                Kpp = organization.kpp,
                                                                Person = ToPersonModel(organization.contact),
                                                                Ogrn = organization.ogrn,
                                                                LegalAddress = organization.address
                                                            };
        }

        /// <summary>
        /// Locale and LocaleId both come from domain.locale, so they are either both set or null
        /// and 0. A missing orgId becomes 0.
        /// </summary>
        public static DomainModel? ToDomainModel(this Domain domain)
        {
            if (domain == null) return null;

            return new DomainModel()                    {
                                                            Id = domain.id, 
                                                            Name = domain.name,
                                                            Locale = ToLocaleModel(domain.locale),
                                                            OrgId = domain.orgId.HasValue ? domain.orgId.Value : 0,
                                                            LocaleId = domain.locale != null ? domain.locale.id : 0
                                                        };
        }

        public static UserModel? ToUserModel(this User user)
        {
            if (user == null) return null;

            // Missing isActive and phone take their type defaults, and a missing roles value is
            // cast to RolesEnum as 0.
            return new UserModel()                  {
                                                        Id = user.id,
                                                        Name = user.name,
                                                        Login = user.login,
                                                        Contacts = user.contacts,
                                                        Active = user.isActive.GetValueOrDefault(),
                                                        DomainId = user.domain != null ? user.domain.id : 0,
                                                        Roles = (RolesEnum)(user.roles.HasValue? user.roles.Value : 0),
                                                        OrgId = user.orgId.HasValue ? user.orgId.Value : 0,
                                                        Phone = user.phone.GetValueOrDefault(),
                                                        Domain = ToDomainModel(user.domain)
                                                    };
        }

        /// <summary>
        /// Every nullable numeric field falls back to its type default. The booleans isClosed and
        /// isAffected become bytes that are 1 only when present and true, so missing and false both
        /// give 0: isClosed null gives IsClosed 0, isClosed true gives 1. userId is stored as
        /// OperatorId.
        /// </summary>
        public static EventModel? ToEventModel(this Event? @event)
        {
            if (@event == null) return null;

            EventModel model = new() {  Id = @event.id,
                                        Time = @event.time.GetValueOrDefault(),
                                        DeviceId = @event.deviceId.GetValueOrDefault(),
                                        SectionId = @event.sectionId.GetValueOrDefault(),
                                        ZoneId = @event.zoneId.GetValueOrDefault(),
                                        Active = @event.isActive.GetValueOrDefault(),
                                        Class = @event.classNumber.GetValueOrDefault(),
                                        Detector = @event.detector.GetValueOrDefault(),
                                        Reason = @event.reason.GetValueOrDefault(),
                                        IsClosed = (byte)(@event.isClosed.HasValue && @event.isClosed.Value? 1 : 0),
                                        Localtime = @event.localTime.GetValueOrDefault(),
                                        Channel = @event.channel.GetValueOrDefault(),
                                        Affect = (byte)(@event.isAffected.HasValue && @event.isAffected.Value? 1 : 0),
                                        Data = @event.data,
                                        ReviewId = @event.reviewId.GetValueOrDefault(),
                                        ReviewState = @event.reviewState.GetValueOrDefault(),
                                        JDataString = @event.jData,
                                        OperatorId = @event.userId.GetValueOrDefault()
                                    };
            return model;
        }

        /// <summary>
        /// The contractor's name fills ShortName and officialName fills OffName. A missing type
        /// becomes 0 after the cast to int.
        /// </summary>
        public static ContragentModel? ToContragentModel(this Contractor? contractor)
        {
            if (contractor == null) return null;

            return new ContragentModel() {   Id = contractor.id,
                                        Inn = contractor.inn,
                                        Type = (int)contractor.type.GetValueOrDefault(),
                                        OffName = contractor.officialName,
                                        ShortName = contractor.name,
                                        Extra = contractor.extra
                                    };
        }

        /// <summary>
        /// Only the contractor's name and id are kept, not a nested model. Without a contractor
        /// these are null and 0, and without a user UserId is 0.
        /// </summary>
        public static ContractModel? ToContractModel(this Contract? contract)
        {
            if (contract == null) return null;

            return new ContractModel() {   Id = contract.id,
                                            Number = contract.number,
                                            Contractor = (contract.contractor != null? contract.contractor.name : null),
                                            ContractorId = contract.contractor != null ? contract.contractor.id : 0,
                                            StatusId = contract.status,
                                            DateUnix = contract.date.GetValueOrDefault(),
                                            Description = contract.description,
                                            Extra = contract.extra,
                                            UserId = contract.user != null ? contract.user.id : 0
                                        };
        }

        /// <summary>
        /// Nullable zone settings default to their type defaults. scheduleId goes to SheduleId, and
        /// the arm value, cast to int, goes to ArmedEventId.
        /// </summary>
        public static ZoneModel? ToZoneModel(this Zone? zone)
        {
            if (zone == null) return null;

            return new ZoneModel() {   Id = zone.id,
                                        Name = zone.name,
                                        Detector = zone.detector.GetValueOrDefault(),
                                        Physics = zone.physic.GetValueOrDefault(),
                                        Flags = zone.flags.GetValueOrDefault(),
                                        Delay = zone.delay.GetValueOrDefault(),
                                        SheduleId = zone.scheduleId.GetValueOrDefault(),
                                        Tracert = zone.tracert.GetValueOrDefault(),
                                        ArmedEventId = (int)zone.arm.GetValueOrDefault()                                        
                                    };
        }

        public static SectionModel? ToSectionModel(this Section? section)
        {
            if (section == null) return null;

            // section.zones must not be null, because Array.ConvertAll throws
            // ArgumentNullException on a null array. A null element becomes a null entry in Zones.
            List<ZoneModel> zonesList = new List<ZoneModel>(Array.ConvertAll(section.zones, zone => ToZoneModel(zone)));
            ObservableCollection<ZoneModel> zones = new ObservableCollection<ZoneModel>(zonesList);

            return new SectionModel() { Id = section.id,
                                        Name = section.name,
                                        ScheduleId = section.scheduleId.GetValueOrDefault(),
                                        Zones = zones,
                                        Tracert = section.tracert.GetValueOrDefault(),
                                        Flags = section.flags.GetValueOrDefault(),
                                        Detector = section.detector.GetValueOrDefault(),
                                        ArmedEventId = (int)section.arm.GetValueOrDefault()
                                     };
        }

        /// <summary>
        /// A null sectionIds array gives an empty Sections collection instead of null, so Sections
        /// can always be enumerated.
        /// </summary>
        public static DeviceUserModel? ToDeviceUserModel (DeviceUser? deviceUser)
        {
            if (deviceUser == null) return null;

            ObservableCollection<uint> sections;
            if (deviceUser.sectionIds != null) sections = new(deviceUser.sectionIds);
            else sections = new();

            return new DeviceUserModel() {  Id = deviceUser.id,
                                            Name = deviceUser.name,
                                            Comment = deviceUser.comment,
                                            Phone = deviceUser.phone,
                                            Sections = sections
            };
        }

        /// <summary>
        /// Builds a device with its device users and its sections, which ToSectionModel converts
        /// down to zones. Both device.sections and device.deviceUsers must be non-null arrays for
        /// Array.ConvertAll.
        /// </summary>
        public static DeviceModel? ToDeviceModel(this Device? device)
        {
            if (device == null) return null;

            List<SectionModel> sectionsList = new List<SectionModel>(Array.ConvertAll(device.sections, sec => ToSectionModel(sec)));
            ObservableCollection<SectionModel> sections = new ObservableCollection<SectionModel>(sectionsList);
            List<DeviceUserModel> deviceUsersList = new List<DeviceUserModel>(Array.ConvertAll(device.deviceUsers, dUser => ToDeviceUserModel(dUser)));
            ObservableCollection<DeviceUserModel> deviceUsers = new ObservableCollection<DeviceUserModel>(deviceUsersList);

            // isParted becomes uint 1 only when present and true, and a missing domain gives
            // DomainId 0.
            return new DeviceModel()    {
                                            Id = device.id,
                                            Account = device.account.GetValueOrDefault(),
                                            DomainId = device.domain != null ? device.domain.id : 0,
                                            ConfigVersion = device.configVersion.GetValueOrDefault(),
                                            Sections = sections,
                                            DeviceUsers = deviceUsers,
                                            Parted = (uint)(device.isParted.HasValue && device.isParted.Value ? 1 : 0),
                                            ClusterId = device.clusterId.GetValueOrDefault()
                                        };
        }

        /// <summary>
        /// A missing latitude or longitude becomes 0, so a location with one coordinate absent
        /// still yields a model.
        /// </summary>
        public static LocationModel? ToLocationModel (Location? location)
        {
            if (location == null) return null;

            return new LocationModel() { Lat = location.latitude.GetValueOrDefault(), 
                                        Lon = location.longitude.GetValueOrDefault() 
            };
        }

        /// <summary>
        /// Wraps the raw string as FullAddress. Null input leaves the site's Address null.
        /// </summary>
        public static AddressModel? ToAddressModel(string? address)
        {
            if (address == null) return null;

            return new AddressModel() { FullAddress = address };
        }

        /// <summary>
        /// Top of the conversion tree. Devices go through ToDeviceModel, which in turn converts
        /// sections, zones and device users, so one call yields the whole nested model. For
        /// example, a site with two devices of three sections each produces two DeviceModels
        /// holding three SectionModels apiece. site.devices must not be null.
        /// </summary>
        public static SiteModel? ToSiteModel(this Site? site)
        {
            if (site == null) return null;

            List<DeviceModel> devicesList = new List<DeviceModel>(Array.ConvertAll(site.devices, device => ToDeviceModel(device)));
            ObservableCollection<DeviceModel> devices = new ObservableCollection<DeviceModel>(devicesList);

            // isCrossing and isDelegated map to uint 1 only when present and true. id, type and
            // category are cast to int, and missing values become their defaults.
            return new SiteModel() {   Id = (int)site.id,
                                    Name = site.name,
                                    Comment = site.comment,
                                    IsCrossing = (uint)(site.isCrossing.HasValue && site.isCrossing.Value? 1 : 0),
                                    Address = ToAddressModel(site.address),
                                    Extra = site.extra,
                                    ContractStatus = site.contractStatus.GetValueOrDefault(),
                                    Type = (int)site.type.GetValueOrDefault(),
                                    Category = (int)site.category.GetValueOrDefault(),
                                    ArmMode = site.armMode.GetValueOrDefault(),
                                    Delegated = (uint)(site.isDelegated.HasValue && site.isDelegated.Value ? 1 : 0),
                                    Devices = devices,
                                    DomainId = site.domainId.GetValueOrDefault(),
                                    Location = ToLocationModel(site.location),
                                    ContractId = site.contractId.GetValueOrDefault() 
                                  };
        }

        public static ModelType[]? ToModels<StructType,ModelType>(this StructType[] array) where StructType : IVisitable<ModelType> where ModelType : class
        {
            // Null and empty input both give an empty array, not null, despite the nullable return
            // type.
            if (array == null || array.Length == 0) return Array.Empty<ModelType>();
            // The visitor has no fields, so a single instance serves every element.
            ToModelVisitior<ModelType> visitor = new ToModelVisitior<ModelType>();
            // Each element's Accept receives the visitor, and its result goes to the same index in
            // the output array.
            return Array.ConvertAll<StructType, ModelType>(array, s => { return s.Accept(visitor); });
        }
    }  

    /// <summary>
    /// Calls the matching StructHelper conversion and casts the result with as T, so a model type
    /// that does not match gives null instead of an exception. For example, with T as ZoneModel,
    /// visiting a Site returns null unless a SiteModel is also a ZoneModel.
    /// </summary>
    class ToModelVisitior<T> : IStructVisitor<T> where T : class
    {
        /// <summary>
        /// Null input stays null, since the conversion returns null and as T passes null through.
        /// </summary>
        public T? Visit(Contract contract)
        {
            return StructHelper.ToContractModel(contract) as T;
        }

        public T? Visit(Contractor contractor)
        {
            return StructHelper.ToContragentModel(contractor) as T;
        }

        public T? Visit(Device device)
        {
            return StructHelper.ToDeviceModel(device) as T;
        }

        public T? Visit(DeviceUser deviceUser)
        {
            return StructHelper.ToDeviceUserModel(deviceUser) as T;
        }

        public T? Visit(Domain domain)
        {
            return StructHelper.ToDomainModel(domain) as T;
        }

        public T? Visit(Event @event)
        {
            return StructHelper.ToEventModel(@event) as T;
        }

        public T? Visit(Locale locale)
        {
            return StructHelper.ToLocaleModel(locale) as T;
        }

        public T? Visit(Location location)
        {
            return StructHelper.ToLocationModel(location) as T;
        }

        public T? Visit(Organization organization)
        {
            return StructHelper.ToOrganizationModel(organization) as T;
        }

        public T? Visit(Person person)
        {
            return StructHelper.ToPersonModel(person) as T;
        }

        public T? Visit(Section section)
        {
            return StructHelper.ToSectionModel(section) as T;
        }

        /// <summary>
        /// Converts the whole site tree, so this one call builds models for every device, section,
        /// zone and device user beneath it.
        /// </summary>
        public T? Visit(Site site)
        {
            return StructHelper.ToSiteModel(site) as T;
        }

        public T? Visit(User user)
        {
            return StructHelper.ToUserModel(user) as T;
        }

        /// <summary>
        /// The same zone conversion that ToSectionModel applies to each zone of a section.
        /// </summary>
        public T? Visit(Zone zone)
        {
            return StructHelper.ToZoneModel(zone) as T;
        }
    }
}
