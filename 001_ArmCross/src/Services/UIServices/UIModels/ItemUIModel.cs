using System;
using System.Collections.Generic;
using Dock.Model.Core;
using Newtonsoft.Json;

namespace ArmCross.Services.UIService.Models
{
    /// <summary>
    /// A node of the saved dock tree: a dock (Data = its Id) or a docked control (Wrapper, Data = the control's type name,
    /// Extra = JSON {"coulumns_sizes": [...]} for a control with a grid)
    /// </summary>
    public class ItemUIModel : IUIModel
    {
        public List<ItemUIModel> Items { get; set; }

        public ItemTypeUIModel Type { get; set; }

        public String? Data { get; set; }

        public double Proportion { get; set; }

        public String? Extra { get; set; }

        public Orientation Orientation { get; set; }

        public Int32 MainHashCode { get; set; }

        [JsonIgnore]
        public ItemUIModel? Owner { get; set; }

        [JsonIgnore]
        public Object? TreeRef { get; set; }
    }
}
