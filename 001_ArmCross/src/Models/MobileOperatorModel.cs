namespace ArmCross.Models
{
    /// <summary>
    /// Оператор сотовой связи (настройки клиента): USSD-команды по PLMN
    /// </summary>
    public class MobileOperatorModel
    {
        public string Name { get; set; }
        public string PLMN { get; set; }
        public string GetBalance { get; set; }
        public string GetNumber { get; set; }
        public string GetTariff { get; set; }
    }
}
