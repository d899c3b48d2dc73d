namespace ArmCross.Models.IdEntryModel
{
    /// <summary>
    /// Элемент списка выбора: идентификатор и имя
    /// </summary>
    public class IdListEntryModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
