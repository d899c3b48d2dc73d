/*
 * Groups one section's schedule entries under its PN and display name.
 */
using System.Collections.Generic;
using ArmCross.Models.ScheduleEntryModel;

namespace ArmCross.ViewModels
{
    public class SectionScheduleEntrys
    {
        public string PN { get; set; }
        public string Name { get; set; }
        public List<ScheduleEntryModel.ScheduleEntry> Entrys { get; set; }
    }
}
