namespace ArmCross.Models.SearchItemModel
{
    /// <summary>
    /// Найденный при поиске объект (площадка, устройство, пользователь...)
    /// </summary>
    public class SearchItemModel
    {
        public ArmCross.Interfaces.ISearchable Object { get; set; }
        public int ItemId { get; set; }
        public string ItemLabel { get; set; }
        public SearchItemTypeEnum Type { get; set; }
    }
}
