namespace ArmCross.Models
{
    /// <summary>
    /// Запись "идентификатор - имя - значение типа T"
    /// </summary>
    public class IdNameTypeEntryModel<T>
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public T Value { get; set; }
    }
}
