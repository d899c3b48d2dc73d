namespace ArmCross.Models
{
    /// <summary>
    /// Элемент списка выбора: ключ, подпись и связанный объект
    /// </summary>
    public class KeyValueListItemModel
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public object BindedItem { get; set; }
    }
}
