/*
 * Contract for items that hold an observable list of affecting events, a MemorySafer of color
 * strings, and a state string.
 */
using ArmCross.Utils.MemorySafer;
using System.Collections.ObjectModel;

namespace ArmCross.Services.AffectService
{
    public interface IAffected
    {
        public ObservableCollection<Models.EventModel> Affects { get; set; }

        public MemorySafer<string> AffectColorMemory { get; set; }

        public string GetState();
    }
}
