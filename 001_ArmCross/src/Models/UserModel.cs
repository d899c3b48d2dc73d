/*
 * Models an operator account read from the OPERATORS list, which a site card also uses for
 * responsible persons and device users. Every JSON-mapped setter raises change notifications, and
 * Update copies a newer record into the existing instance so bound views refresh in place. The
 * display strings for phone, roles, domain and person type are derived on each read. The person
 * type is set only through SetType and is kept out of JSON, which is why Clone copies it, along
 * with Domain and ExtraPhoneStr, by hand after a JSON round trip.
 */
using ArmCross.Interfaces;
using ArmCross.Models.SearchItemModel;
using ArmCross.Utils;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ArmCross.Models
{
    /// <summary>
    /// An operator account (OPERATORS); on a site card also a responsible person or a device user
    /// </summary>
    public class UserModel : ModelBase, IUpdateable, IWithId, ISearchable
    {
        /// <summary>
        /// Kind of a person shown on a site card
        /// </summary>
        public enum UType
        {
            /// <summary>
            /// Each description is a string resource key read through TypeStr; the underlying
            /// numbers 0 to 3 are the values SetType(int) accepts.
            /// </summary>
            [Description("responsible")]
            Responsible,
            [Description("deviceUser")]
            Device,
            [Description("domainUser")]
            Domain,
            [Description("nonDomainUser")]
            Delegated
        }

        private uint id;
        private string name;
        private string login;
        private string contacts;
        private bool active;
        private uint domainId;
        private RolesEnum roles;
        private ulong phone;
        private uint orgId;
        /// <summary>
        /// Null means no type was set; TypeStr then gives "" and GetUType gives -1.
        /// </summary>
        private UType? uType;

        [JsonProperty("id")]
        public uint Id
        {
            get => id;
            set => this.RaiseAndSetIfChanged(ref id, value);
        }

        [JsonProperty("name")]
        public string Name
        {
            get => name;
            set => this.RaiseAndSetIfChanged(ref name, value);
        }

        [JsonProperty("login")]
        public string Login
        {
            get => login;
            set => this.RaiseAndSetIfChanged(ref login, value);
        }

        /// <summary>
        /// md5 hex of a new password (sent only when set)
        /// </summary>
        [JsonProperty("password", NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get; set; }

        [JsonProperty("contacts")]
        public string Contacts
        {
            get => contacts;
            set => this.RaiseAndSetIfChanged(ref contacts, value);
        }

        [JsonProperty("active")]
        public bool Active
        {
            get => active;
            set => this.RaiseAndSetIfChanged(ref active, value);
        }

        [JsonProperty("domain_id")]
        public uint DomainId
        {
            get => domainId;
            set => this.RaiseAndSetIfChanged(ref domainId, value);
        }

        [JsonIgnore]
        public DomainModel Domain { get; set; }

        /// <summary>
        /// Prefers the assigned Domain; otherwise it looks up the cache when DomainId is nonzero,
        /// and is null when neither gives a name.
        /// </summary>
        [JsonIgnore]
        public string DomainName => Domain?.Name ?? (DomainId != 0 ? App.CacheService.CacheController.GetDomain(DomainId)?.Name : null);

        [JsonProperty("roles")]
        public RolesEnum Roles
        {
            get => roles;
            set => this.RaiseAndSetIfChanged(ref roles, value);
        }

        [JsonProperty("phone")]
        public ulong Phone
        {
            get => phone;
            set
            {
                this.RaiseAndSetIfChanged(ref phone, value);
                // PhoneStr is derived from Phone, so its change has to be raised by hand.
                this.RaisePropertyChanged(nameof(PhoneStr));
            }
        }

        /// <summary>
        /// A phone that is not a number (device users)
        /// </summary>
        [JsonIgnore]
        public string ExtraPhoneStr { get; set; }

        /// <summary>
        /// For example, Phone 12345 gives "+12345"; a zero phone falls back to ExtraPhoneStr, or to
        /// "" when that is null.
        /// </summary>
        [JsonIgnore]
        public string PhoneStr => Phone != 0 ? "+" + Phone : ExtraPhoneStr ?? "";

        [JsonProperty("org_id")]
        public uint OrgId
        {
            get => orgId;
            set => this.RaiseAndSetIfChanged(ref orgId, value);
        }

        /// <summary>
        /// Lists each RolesEnum value whose bits are all set in Roles, translated through its
        /// description key and joined with ", ".
        /// </summary>
        [JsonIgnore]
        public string RolesStr => string.Join(", ", Enum.GetValues<RolesEnum>().Where(r => Roles.HasFlag(r)).Select(r => App.StringResourcesService[r.GetDescription()]));

        [JsonIgnore]
        public string TypeStr => uType.HasValue ? App.StringResourcesService[uType.Value.GetDescription()] : "";

        public void SetType(UType type)
        {
            uType = type;
            this.RaisePropertyChanged(nameof(TypeStr));
        }

        /// <summary>
        /// Casts the number directly to UType, so 0 is Responsible and 3 is Delegated.
        /// </summary>
        public void SetType(int type)
        {
            SetType((UType)type);
        }

        public int GetUType()
        {
            return uType.HasValue ? (int)uType.Value : -1;
        }

        /// <summary>
        /// The JSON round trip copies only the mapped fields, Password included when set.
        /// JSON-ignored state is copied by hand, while SearchItem is left to be rebuilt lazily on
        /// the clone.
        /// </summary>
        public object Clone()
        {
            UserModel user = JsonConvert.DeserializeObject<UserModel>(JsonConvert.SerializeObject(this));
            user.Domain = Domain;
            user.ExtraPhoneStr = ExtraPhoneStr;
            user.uType = uType;
            return user;
        }

        private SearchItemModel.SearchItemModel searchItem;
        /// <summary>
        /// Built once on first read, so its label keeps the Name (or Login) of that moment even if
        /// Name changes later.
        /// </summary>
        [JsonIgnore]
        public SearchItemModel.SearchItemModel SearchItem => searchItem ??= new SearchItemModel.SearchItemModel { Object = this, ItemId = (int)Id, ItemLabel = Name ?? Login, Type = SearchItemTypeEnum.User };

        public bool IsMatch(string criterion, bool isWholeWord)
        {
            // A zero phone is passed as null, so a search for "0" does not match every user who
            // has no phone.
            return SearchMatch.IsMatch(criterion, isWholeWord, Id, Name, Login, Contacts, Phone != 0 ? Phone.ToString() : null);
        }

        public uint GetId()
        {
            return Id;
        }

        /// <summary>
        /// Throws for any other type. It copies every account field except Id and Password, and
        /// leaves ExtraPhoneStr and the person type as they are.
        /// </summary>
        public void Update(IUpdateable updateable)
        {
            if (!(updateable is UserModel item))
                throw new Exception("Item has wrong type");

            Name = item.Name;
            Login = item.Login;
            Contacts = item.Contacts;
            Active = item.Active;
            DomainId = item.DomainId;
            Domain = item.Domain;
            Roles = item.Roles;
            Phone = item.Phone;
            OrgId = item.OrgId;
        }

        public static List<UserModel> ParseModels(string packet)
        {
            return DozorDataItems<UserModel>.ParseModels(packet);
        }

        public override string ToString()
        {
            // Returns Name, which may be null when the account has only a login.
            return Name;
        }
    }
}
