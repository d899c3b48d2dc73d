/*
 * Holds the name and format text of a report file, set by the constructor and still writable.
 */
namespace ArmCross.Models.ReportFileModel
{
    public class ReportFileModel
    {
        public string NameString { get; set; }
        public string FormatString { get; set; }
        public ReportFileModel(string name, string format)
        {
            NameString = name;
            FormatString = format;
        }
    }
}
