/*
 * Managed counterparts of the native cache's records; each turns itself into an application model
 * through Accept and an IStructVisitor of that model type. In the marshalers, nullable numbers
 * such as Contract's status and date travel as pointers that are zero when null. Only Locale and
 * Person declare sequential Unicode layout; Person needs it because OrganizationMarshaler copies a
 * contact straight from native memory.
 */
using System.Runtime.InteropServices;
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Models.OrganizationModel;
using ArmCross.Models.PersonModel;
using ArmCross.Utils.CacheController.Interfaces;

namespace ArmCross.Utils.CacheController.Structures
{
    // Managed forms of libCacheLib's structs (the marshalers convert the native layouts).
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class Locale : IVisitable<LocaleModel>
    {
        /// <summary>
        /// Under sequential layout the declaration order is the memory order, so these fields must
        /// not be reordered.
        /// </summary>
        public uint id;
        public string iso;
        public string description;
        /// <summary>
        /// The call binds at compile time to the Visit overload for Locale.
        /// </summary>
        public LocaleModel Accept(IStructVisitor<LocaleModel> visitor) => visitor.Visit(this);
    }

    public class Location : IVisitable<LocationModel>
    {
        public uint id;
        /// <summary>
        /// Nullable, so null stays distinct from a coordinate of 0.0.
        /// </summary>
        public double? latitude;
        public double? longitude;
        public LocationModel Accept(IStructVisitor<LocationModel> visitor) => visitor.Visit(this);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class Person : IVisitable<PersonModel>
    {
        /// <summary>
        /// id, name, phone, email and postal must stay in the native contact order, with strings
        /// read as UTF-16 pointers under CharSet.Unicode.
        /// </summary>
        public uint id;
        public string name;
        public string phone;
        public string email;
        public string postal;
        public PersonModel Accept(IStructVisitor<PersonModel> visitor) => visitor.Visit(this);
    }

    public class Organization : IVisitable<OrganizationModel>
    {
        public uint id;
        public string inn;
        public string officialName;
        public string shortName;
        public string kpp;
        public string ogrn;
        public string address;
        /// <summary>
        /// Null when the native contact pointer is zero.
        /// </summary>
        public Person contact;
        public Locale locale;
        public OrganizationModel Accept(IStructVisitor<OrganizationModel> visitor) => visitor.Visit(this);
    }

    public class Domain : IVisitable<DomainModel>
    {
        public uint id;
        public string name;
        /// <summary>
        /// Domain stores its organization only as an id, while it holds its locale as a full
        /// object.
        /// </summary>
        public uint? orgId;
        public Locale locale;
        public DomainModel Accept(IStructVisitor<DomainModel> visitor) => visitor.Visit(this);
    }

    public class User : IVisitable<UserModel>
    {
        public uint id;
        public string name;
        public string login;
        public string contacts;
        public bool? isActive;
        public uint? domainId;
        public uint? roles;
        public ulong? phone;
        /// <summary>
        /// User carries the domain twice, as domainId and as a nested Domain object.
        /// </summary>
        public Domain domain;
        public uint? orgId;
        public UserModel Accept(IStructVisitor<UserModel> visitor) => visitor.Visit(this);
    }

    public class Event : IVisitable<EventModel>
    {
        public uint id;
        public uint? time;
        /// <summary>
        /// deviceId is a signed int? here, while sectionId and zoneId are uint? and IDllImport
        /// takes device ids as uint.
        /// </summary>
        public int? deviceId;
        public uint? sectionId;
        public uint? zoneId;
        /// <summary>
        /// isActive is a byte? flag, unlike the bool? isClosed and isAffected below.
        /// </summary>
        public byte? isActive;
        public byte? classNumber;
        public byte? detector;
        public byte? reason;
        public uint? localTime;
        public int? channel;
        public string data;
        public byte? reviewId;
        public byte? reviewState;
        public uint? userId;
        public bool? isClosed;
        public bool? isAffected;
        public string jData;
        public uint? deviceAccount;
        /// <summary>
        /// Names are carried alongside the ids of section, zone and domain.
        /// </summary>
        public string sectionName;
        public string zoneName;
        public string domainName;
        public EventModel Accept(IStructVisitor<EventModel> visitor) => visitor.Visit(this);
    }

    public class Contractor : IVisitable<ContragentModel>
    {
        public uint id;
        public string inn;
        /// <summary>
        /// Travels as typePtr in ContractorMarshaler, where null becomes IntPtr.Zero.
        /// </summary>
        public uint? type;
        public string officialName;
        public string name;
        public string extra;
        public ContragentModel Accept(IStructVisitor<ContragentModel> visitor) => visitor.Visit(this);
    }

    public class Contract : IVisitable<ContractModel>
    {
        public uint id;
        public string number;
        public Contractor contractor;
        /// <summary>
        /// Each is written to its own four-byte cell by ContractMarshaler, or left as a zero
        /// pointer when null.
        /// </summary>
        public uint? status;
        public uint? date;
        public string description;
        public string extra;
        /// <summary>
        /// Marshaled through UserMarshaler, as contractor is through ContractorMarshaler.
        /// </summary>
        public User user;
        public ContractModel Accept(IStructVisitor<ContractModel> visitor) => visitor.Visit(this);
    }

    public class Zone : IVisitable<ZoneModel>
    {
        public uint id;
        public string name;
        public uint? detector;
        public uint? physic;
        public uint? form;
        public uint? flags;
        public uint? delay;
        public uint? scheduleId;
        public uint? tracert;
        public uint? uidType;
        public uint? arm;
        public ZoneModel Accept(IStructVisitor<ZoneModel> visitor) => visitor.Visit(this);
    }

    public class Section : IVisitable<SectionModel>
    {
        public uint id;
        public string name;
        public uint? scheduleId;
        /// <summary>
        /// A section embeds its zones as an array.
        /// </summary>
        public Zone[] zones;
        public uint? tracert;
        public uint? flags;
        public uint? detector;
        public uint? arm;
        public uint? physic;
        public uint? form;
        public uint? delay;
        public uint? uidType;
        public SectionModel Accept(IStructVisitor<SectionModel> visitor) => visitor.Visit(this);
    }

    public class DeviceUser : IVisitable<DeviceUserModel>
    {
        public uint id;
        public string name;
        public string comment;
        public string phone;
        /// <summary>
        /// Always an array after native reading, possibly empty; going out, null means no section
        /// block and a zero count.
        /// </summary>
        public uint[] sectionIds;
        public DeviceUserModel Accept(IStructVisitor<DeviceUserModel> visitor) => visitor.Visit(this);
    }

    public class Device : IVisitable<DeviceModel>
    {
        public uint id;
        public uint? account;
        public Domain domain;
        public uint? configVersion;
        /// <summary>
        /// A device nests its sections and its device users in arrays.
        /// </summary>
        public Section[] sections;
        public DeviceUser[] deviceUsers;
        public bool? isParted;
        public uint? clusterId;
        public uint? domainId;
        public DeviceModel Accept(IStructVisitor<DeviceModel> visitor) => visitor.Visit(this);
    }

    public class Site : IVisitable<SiteModel>
    {
        public uint id;
        public string name;
        public string comment;
        public string extra;
        public bool? isCrossing;
        public Domain domain;
        public string address;
        public Contract contract;
        /// <summary>
        /// contractStatus and contractId are signed int?, unlike the uint ids elsewhere in this
        /// struct.
        /// </summary>
        public int? contractStatus;
        public uint? type;
        public uint? category;
        public uint? armMode;
        public bool? isDelegated;
        public Device[] devices;
        public uint? domainId;
        public Location location;
        public int? contractId;
        public bool? isSitePlanExists;
        public SiteModel Accept(IStructVisitor<SiteModel> visitor) => visitor.Visit(this);
    }
}
