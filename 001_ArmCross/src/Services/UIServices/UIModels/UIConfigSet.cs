namespace ArmCross.Services.UIService.Models
{
    /// <summary>
    /// The saved appearance of the main window (JSON in the operator's data "apperance")
    /// </summary>
    public class UIConfigSet
    {
        public ItemUIModel Tree { get; set; }
    }
}
