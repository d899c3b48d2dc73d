/*
 * Describes a domain and makes it findable in search by id or name; ToString returns the name for
 * display.
 */
using ArmCross.Interfaces;
using ArmCross.Models.SearchItemModel;
using Newtonsoft.Json;

namespace ArmCross.Models
{
    public class DomainModel : ISearchable
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("org_id")]
        public uint OrgId { get; set; }

        [JsonProperty("locale_id")]
        public uint LocaleId { get; set; }

        /// <summary>
        /// A null locale in JSON leaves the property as it is, and a null Locale is left out when
        /// serializing.
        /// </summary>
        [JsonProperty("locale", NullValueHandling = NullValueHandling.Ignore)]
        public LocaleModel Locale { get; set; }

        private SearchItemModel.SearchItemModel searchItem;
        [JsonIgnore]
        public SearchItemModel.SearchItemModel SearchItem => searchItem ??= new SearchItemModel.SearchItemModel { Object = this, ItemId = (int)Id, ItemLabel = Name, Type = SearchItemTypeEnum.Domain };

        public bool IsMatch(string criterion, bool isWholeWord)
        {
            return SearchMatch.IsMatch(criterion, isWholeWord, Id, Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
