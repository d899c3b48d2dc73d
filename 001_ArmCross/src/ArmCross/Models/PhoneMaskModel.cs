/*
 * Phone number formats (name, dialing code, digit count and masks), read from a JSON document
 * whose top-level PhoneMasks array fills the collection.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ArmCross.Models.PhoneMaskModel
{
    public class PhoneMaskModel : IComparable<PhoneMaskModel>
    {
        [JsonProperty("Name")]
        public string Name { set; get; }
        [JsonProperty("Code")]
        public string Code { set; get; }
        [JsonProperty("Didgits")]
        public int Didgits { set; get; }
        [JsonProperty("Masks")]
        public List<string> Masks { set; get; }

        /// <summary>
        /// Orders by Code length alone: compared with "375", a code "7" returns -1, so sorting puts
        /// shorter codes first, and equal lengths compare as 0 whatever the digits; a null other
        /// throws NullReferenceException.
        /// </summary>
        public int CompareTo(PhoneMaskModel? other)
        {
            if (other.Code.Length > Code.Length) return -1;
            else if (other.Code.Length == Code.Length) return 0;
            else return 1;
        }
    }

    public class PhoneMasksCollectionModel
    {
        public List<PhoneMaskModel> PhoneMasks { set; get; }

        public static PhoneMasksCollectionModel ParseModels(string packet)
        {
            return JsonConvert.DeserializeObject<PhoneMasksCollectionModel>(packet);
        }
    }
}
