/*
 * Contractor record exchanged as JSON, with change notifications, cache updates, id lookup and
 * search support. KPP and OGRN are values kept in the Extra JSON text through ExtraJson. Writing
 * either one rewrites Extra, whose setter raises both, so views showing either value refresh.
 * ToString picks the display name, which also labels the search item.
 */
using ArmCross.Interfaces;
using ArmCross.Models.SearchItemModel;
using Newtonsoft.Json;
using ReactiveUI;
using System;

namespace ArmCross.Models
{
    /// <summary>
    /// Contractor (customer) of contracts. KPP and OGRN travel inside "extra".
    /// </summary>
    public class ContragentModel : ModelBase, IUpdateable, IWithId, ISearchable
    {
        private uint id;
        private string inn;
        private int type;
        private string offName;
        private string shortName;
        private string extra;

        [JsonProperty("id")]
        public uint Id
        {
            get => id;
            set => this.RaiseAndSetIfChanged(ref id, value);
        }

        [JsonProperty("inn")]
        public string Inn
        {
            get => inn;
            set => this.RaiseAndSetIfChanged(ref inn, value);
        }

        [JsonProperty("type")]
        public int Type
        {
            get => type;
            set => this.RaiseAndSetIfChanged(ref type, value);
        }

        [JsonProperty("off_name")]
        public string OffName
        {
            get => offName;
            set => this.RaiseAndSetIfChanged(ref offName, value);
        }

        [JsonProperty("name")]
        public string ShortName
        {
            get => shortName;
            set => this.RaiseAndSetIfChanged(ref shortName, value);
        }

        [JsonProperty("extra")]
        public string Extra
        {
            get => extra;
            set
            {
                this.RaiseAndSetIfChanged(ref extra, value);
                this.RaisePropertyChanged(nameof(KPP));
                this.RaisePropertyChanged(nameof(OGRN));
            }
        }

        [JsonIgnore]
        public string KPP
        {
            get => ExtraJson.Get<string>(Extra, "kpp");
            set => Extra = ExtraJson.Set(Extra, "kpp", value);
        }

        [JsonIgnore]
        public string OGRN
        {
            get => ExtraJson.Get<string>(Extra, "ogrn");
            set => Extra = ExtraJson.Set(Extra, "ogrn", value);
        }

        /// <summary>
        /// Created once; its label is the ToString result at first access and does not follow later
        /// name changes.
        /// </summary>
        private SearchItemModel.SearchItemModel searchItem;
        [JsonIgnore]
        public SearchItemModel.SearchItemModel SearchItem => searchItem ??= new SearchItemModel.SearchItemModel { Object = this, ItemId = (int)Id, ItemLabel = ToString(), Type = SearchItemTypeEnum.Contragent };

        /// <summary>
        /// Search covers Id, the short name, the official name and INN; KPP and OGRN inside Extra
        /// are not searched.
        /// </summary>
        public bool IsMatch(string criterion, bool isWholeWord)
        {
            return SearchMatch.IsMatch(criterion, isWholeWord, Id, ShortName, OffName, Inn);
        }

        public uint GetId()
        {
            return Id;
        }

        /// <summary>
        /// Throws for any other type. Id is left unchanged, and Extra goes through its setter, so
        /// KPP and OGRN are raised as well.
        /// </summary>
        public void Update(IUpdateable updateable)
        {
            if (!(updateable is ContragentModel item))
                throw new Exception("Item has wrong type");

            Inn = item.Inn;
            Type = item.Type;
            OffName = item.OffName;
            ShortName = item.ShortName;
            Extra = item.Extra;
        }

        /// <summary>
        /// Example: ShortName "" with OffName null gives "", ShortName null with OffName set gives
        /// OffName, and any non-empty ShortName wins.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(ShortName) ? OffName ?? "" : ShortName;
        }
    }
}
