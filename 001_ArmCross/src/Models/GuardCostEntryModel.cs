namespace ArmCross.Models
{
    /// <summary>
    /// Строка отчёта о времени и стоимости охраны: шлейф, время по договору и фактическое, стоимость
    /// </summary>
    public class GuardCostEntryModel : ModelBase
    {
        public enum TariffTypeEnum
        {
            Hour,
            Fixed
        }

        public uint SectionId { get; set; }

        public string SectionName { get; set; }

        /// <summary>
        /// Шлейф (SectionModel)
        /// </summary>
        public object Target { get; set; }

        public TariffTypeEnum TariffType { get; set; }

        /// <summary>
        /// Стоимость часа (при фиксированном тарифе - стоимость за период)
        /// </summary>
        public double HourCost { get; set; }

        /// <summary>
        /// Часы охраны по договору
        /// </summary>
        public int ContractTime { get; set; }

        /// <summary>
        /// Фактические часы охраны
        /// </summary>
        public int RealTime { get; set; }

        public int GuardTimeOverflow { get; set; }

        public double ContractCost { get; set; }

        public double RealCost { get; set; }

        public double CostDiff { get; set; }
    }
}
