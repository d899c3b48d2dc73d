/*
 * Contract record exchanged as JSON, with change notifications for bound views and support for
 * cache updates, id lookup and search. The contractor name is not in the packet: Contractor
 * resolves it lazily from ContractorId through App.CacheService and keeps it. Tariff type and
 * standard cost are values read from and written into the Extra JSON text through ExtraJson, so
 * setting either one replaces Extra. Update copies an incoming record onto this instance field by
 * field, keeping Id and object identity.
 */
using ArmCross.Interfaces;
using ArmCross.Models.SearchItemModel;
using ArmCross.Utils.TimeUtils;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArmCross.Models.ContractModel
{
    /// <summary>
    /// Contract with a contractor. The tariff and the standard cost travel inside "extra".
    /// </summary>
    public class ContractModel : ModelBase, IUpdateable, IWithId, ISearchable
    {
        private uint id;
        private string number;
        private uint contractorId;
        private string contractor;
        private uint? statusId;
        private long dateUnix;
        private string description;
        private string extra;

        [JsonProperty("id")]
        public uint Id
        {
            get => id;
            set => this.RaiseAndSetIfChanged(ref id, value);
        }

        [JsonProperty("number")]
        public string Number
        {
            get => number;
            set => this.RaiseAndSetIfChanged(ref number, value);
        }

        [JsonProperty("contractor_id")]
        public uint ContractorId
        {
            get => contractorId;
            set => this.RaiseAndSetIfChanged(ref contractorId, value);
        }

        /// <summary>
        /// Name of the contractor (from the cache)
        /// </summary>
        [JsonIgnore]
        public string Contractor
        {
            // A null lookup result is retried on the next read, but a found name is kept even if
            // ContractorId changes later. ContractorId 0 gives null without touching the cache.
            get => contractor ??= ContractorId != 0 ? App.CacheService.CacheController.GetContractor(ContractorId)?.ShortName : null;
            set => contractor = value;
        }

        /// <summary>
        /// A null status is left out of the serialized JSON rather than written as null.
        /// </summary>
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public uint? StatusId
        {
            get => statusId;
            set => this.RaiseAndSetIfChanged(ref statusId, value);
        }

        [JsonProperty("date")]
        public long DateUnix
        {
            get => dateUnix;
            set
            {
                // Date and DateStr are computed from DateUnix, so they are raised here; otherwise
                // bound dates would not refresh.
                this.RaiseAndSetIfChanged(ref dateUnix, value);
                this.RaisePropertyChanged(nameof(Date));
                this.RaisePropertyChanged(nameof(DateStr));
            }
        }

        [JsonIgnore]
        public DateTime Date => TimeUtils.UnixTimestampToDateTime(DateUnix);

        [JsonIgnore]
        public string DateStr => Date.ToString("dd.MM.yyyy");

        [JsonProperty("description")]
        public string Description
        {
            get => description;
            set => this.RaiseAndSetIfChanged(ref description, value);
        }

        [JsonProperty("extra")]
        public string Extra
        {
            get => extra;
            set => this.RaiseAndSetIfChanged(ref extra, value);
        }

        [JsonProperty("user_id")]
        public uint UserId { get; set; }

        /// <summary>
        /// Setting this replaces Extra, which raises Extra but not TariffType or StandartCost,
        /// because the Extra setter here does not raise them.
        /// </summary>
        [JsonIgnore]
        public int? TariffType
        {
            get => ExtraJson.Get<int?>(Extra, "tariff_type");
            set => Extra = ExtraJson.Set(Extra, "tariff_type", value);
        }

        [JsonIgnore]
        public double? StandartCost
        {
            get => ExtraJson.Get<double?>(Extra, "standart_cost");
            set => Extra = ExtraJson.Set(Extra, "standart_cost", value);
        }

        /// <summary>
        /// Sites under this contract
        /// </summary>
        [JsonIgnore]
        public List<SiteModel> Sites => App.DataService.Sites?.Where(s => s.ContractId == Id).ToList();

        /// <summary>
        /// Built once on first access; the label holds Number from that moment and does not follow
        /// later changes.
        /// </summary>
        private SearchItemModel.SearchItemModel searchItem;
        [JsonIgnore]
        public SearchItemModel.SearchItemModel SearchItem => searchItem ??= new SearchItemModel.SearchItemModel { Object = this, ItemId = (int)Id, ItemLabel = Number, Type = SearchItemTypeEnum.Contract };

        public bool IsMatch(string criterion, bool isWholeWord)
        {
            return SearchMatch.IsMatch(criterion, isWholeWord, Id, Number, Contractor);
        }

        public uint GetId()
        {
            return Id;
        }

        /// <summary>
        /// Throws for any other IUpdateable type. Every data field except Id is copied; contractor
        /// goes through its backing field, so the cached name comes along without a cache lookup or
        /// a change notification.
        /// </summary>
        public void Update(IUpdateable updateable)
        {
            if (!(updateable is ContractModel item))
                throw new Exception("Item has wrong type");

            Number = item.Number;
            ContractorId = item.ContractorId;
            contractor = item.contractor;
            StatusId = item.StatusId;
            DateUnix = item.DateUnix;
            Description = item.Description;
            Extra = item.Extra;
            UserId = item.UserId;
        }

        public override string ToString()
        {
            return Number;
        }
    }
}
