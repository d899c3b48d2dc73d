/*
 * Represents an organization record that moves to and from JSON, with every JSON-mapped property
 * raising change notifications through RaiseAndSetIfChanged. Static parsers unwrap a reply
 * envelope into one model or a list. Update then copies a newer record into an existing instance
 * property by property, so bound views refresh. IsMatch and the cached SearchItem let the record
 * take part in a global search. Matching by numeric id depends on the
 * App.ConfigurationService.App_GlobalSerchById flag, which is read on every match.
 */
using ArmCross.Interfaces;
using ArmCross.Models.AddressModel;
using ArmCross.Models.PersonModel;
using ArmCross.Models.SearchItemModel;
using ArmCross.Services;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArmCross.Models.OrganizationModel
{
    public class OrganizationModel : ModelBase, IUpdateable, IWithId , ISearchable
    {
        /// <summary>
        /// Backing fields for the notifying properties below; the properties carry the JSON key
        /// names.
        /// </summary>
        public uint id;
        public string inn;
        public uint localeId;
        public string offName;
        public string? shortName;
        public string kpp;
        public AddressModel.AddressModel address;
        public PersonModel.PersonModel person;
        public string? houseNumber;
        public string? apartmentNumber;
        public string ogrn;
        public string legalAddress;

        [JsonProperty("org_id")]
        public uint Id
        {
            get => id;
            set => this.RaiseAndSetIfChanged<OrganizationModel, uint>(ref id, value, nameof(Id));
        }

        [JsonProperty("inn")]
        public string Inn
        {
            get => inn;
            set => this.RaiseAndSetIfChanged<OrganizationModel, string>(ref inn, value, nameof(Inn));
        }

        [JsonProperty("locale_id")]
        public uint LocaleId
        {
            get => localeId;
            set => this.RaiseAndSetIfChanged<OrganizationModel, uint>(ref localeId, value, nameof(LocaleId));
        }

        [JsonProperty("off_name")]
        public string OffName
        {
            get => offName;
            set => this.RaiseAndSetIfChanged<OrganizationModel, string>(ref offName, value, nameof(OffName));
        }

        [JsonProperty("short_name")]
        public string? ShortName
        {
            get => shortName;
            set => this.RaiseAndSetIfChanged<OrganizationModel, string?>(ref shortName, value, nameof(ShortName));
        }

        [JsonProperty("kpp")]
        public string Kpp
        {
            get => kpp;
            set => this.RaiseAndSetIfChanged<OrganizationModel, string>(ref kpp, value, nameof(Kpp));
        }

        [JsonProperty("address")]
        public AddressModel.AddressModel Address
        {
            get => address;
            set => this.RaiseAndSetIfChanged<OrganizationModel, AddressModel.AddressModel>(ref address, value, nameof(Address));
        }

        [JsonProperty("contact")]
        public PersonModel.PersonModel Person
        {
            get => person;
            set => this.RaiseAndSetIfChanged<OrganizationModel, PersonModel.PersonModel>(ref person, value, nameof(Person));
        }

        [JsonProperty("house_number")]
        public string? HouseNumber
        {
            get => houseNumber;
            set => this.RaiseAndSetIfChanged<OrganizationModel, string?>(ref houseNumber, value, nameof(HouseNumber));
        }

        [JsonProperty("apartment_number")]
        public string? ApartmentNumber
        {
            get => apartmentNumber;
            set => this.RaiseAndSetIfChanged<OrganizationModel, string?>(ref apartmentNumber, value, nameof(ApartmentNumber));
        }

        [JsonProperty("ogrn")]
        public string Ogrn
        {
            get => ogrn;
            set => this.RaiseAndSetIfChanged<OrganizationModel, string>(ref ogrn, value, nameof(Ogrn));
        }

        [JsonProperty("address_text")]
        public string LegalAddress
        {
            get => legalAddress;
            set => this.RaiseAndSetIfChanged<OrganizationModel, string>(ref legalAddress, value, nameof(LegalAddress));
        }

        /// <summary>
        /// Case-insensitive match against ShortName, OffName, Kpp and Ogrn, and against the decimal
        /// Id text only while App_GlobalSerchById is on; Inn and the address fields are not
        /// checked. A null, empty or whitespace criterion returns false. With isWholeWord the whole
        /// lowercased value must equal the criterion, otherwise a substring is enough: OffName
        /// "Alpha Trade" matches "trade" only when isWholeWord is false, and Id 1024 matches "02"
        /// only with the flag on and isWholeWord false.
        /// </summary>
        public bool IsMatch(string criterion, bool isWholeWord)
        {
            if (!string.IsNullOrWhiteSpace(criterion))
            {
                criterion = criterion.ToLower();

                if (isWholeWord)
                {
                    if ((ShortName != null && ShortName.ToLower() == criterion) ||
                        (OffName != null && OffName.ToLower() == criterion) ||
                        (Kpp != null && Kpp.ToLower() == criterion) || 
                        (Ogrn != null && Ogrn.ToLower() == criterion) ||
                        (App.ConfigurationService.App_GlobalSerchById && Id.ToString() == criterion))
                        return true;
                }
                else
                {
                    if ((ShortName != null && ShortName.ToLower().Contains(criterion)) ||
                        (OffName != null && OffName.ToLower().Contains(criterion)) ||
                        (Kpp != null && Kpp.ToLower().Contains(criterion)) ||
                        (Ogrn != null && Ogrn.ToLower().Contains(criterion)) ||
                        (App.ConfigurationService.App_GlobalSerchById && Id.ToString().Contains(criterion)))
                        return true;
                }
                return false;
            }
            return false;
        }

        private SearchItemModel.SearchItemModel? searchItem;
        /// <summary>
        /// Built on first read and then cached, so later changes to OffName or Id do not reach the
        /// returned item; the label falls back to the Id text when OffName is null.
        /// </summary>
        public SearchItemModel.SearchItemModel SearchItem
        {
            get
            {
                if (searchItem == null) 
                    searchItem = new SearchItemModel.SearchItemModel { Object = this, ItemId = (int)Id, ItemLabel = OffName ?? Id.ToString(), Type = SearchItemModel.SearchItemTypeEnum.Organization,};
                return searchItem;
            }
        }

        /// <summary>
        /// Prefers a non-empty ShortName, then OffName, and yields an empty string when both are
        /// missing.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(ShortName) ? OffName ?? "" : ShortName;
        }

        /// <summary>
        /// Returns the envelope's Data; a reply that deserializes to a null envelope throws
        /// NullReferenceException here.
        /// </summary>
        public static OrganizationModel ParseModel(string packet)
        {
            var responseData = JsonConvert.DeserializeObject<VallalinResponseModel<OrganizationModel>>(packet);
            return responseData.Data;
        }

        /// <summary>
        /// Reads the list from the envelope's Data.Items; a null envelope or Data throws
        /// NullReferenceException rather than returning an empty list.
        /// </summary>
        public static List<OrganizationModel> ParseModels(string packet)
        {
            var responseData = JsonConvert.DeserializeObject<VallalinResponseModel<VallalinDataItems<OrganizationModel>>>(packet);
            return responseData.Data.Items;
        }

        /// <summary>
        /// Anything that is not an OrganizationModel, null included, throws before any field
        /// changes. Each value goes through its property setter, so only fields that actually
        /// differ raise notifications, Id is overwritten as well, and Person ends up referencing
        /// the same object as the source.
        /// </summary>
        public void Update(IUpdateable updateable)
        {
            if (!(updateable is OrganizationModel))
            {
                throw new Exception("Item has wrong type");
            }

            var item2 = updateable as OrganizationModel;

            Address = item2.Address ;
            ApartmentNumber = item2.ApartmentNumber ;
            HouseNumber = item2.HouseNumber ;
            Id = item2.Id ;
            Inn = item2.Inn ;
            Kpp = item2.Kpp ;
            LocaleId = item2.LocaleId ;
            OffName = item2.OffName ;
            Ogrn = item2.Ogrn ;
            Person = item2.Person ;
            ShortName = item2.ShortName ;
            LegalAddress = item2.LegalAddress ;
        }

        /// <summary>
        /// Exposes Id for the IWithId interface.
        /// </summary>
        public uint GetId()
        {
            return Id;
        }
    }

    /// <summary>
    /// Minimal payload that reads only org_id from a reply, unwrapped through the same envelope as
    /// OrganizationModel.
    /// </summary>
    public class OrganizationRmvModel
    {
        [JsonProperty("org_id")]
        public uint Id { get; set; }

        public static OrganizationRmvModel ParseModel(string packet)
        {
            var responseData = JsonConvert.DeserializeObject<VallalinResponseModel<OrganizationRmvModel>>(packet);
            return responseData.Data;
        }
    }
}
