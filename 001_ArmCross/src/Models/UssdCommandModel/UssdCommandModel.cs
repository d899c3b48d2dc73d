namespace ArmCross.Models.UssdCommandModel
{
    /// <summary>
    /// USSD-команда оператора связи (баланс, номер, тариф)
    /// </summary>
    public class UssdCommandModel
    {
        public string Name { get; set; }
        public string Command { get; set; }
    }
}
