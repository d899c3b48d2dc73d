namespace ArmCross.Services.AffectService
{
    /// <summary>
    /// An object states can be placed on, with its address (device, section, zone, site)
    /// </summary>
    public class AffectedObject
    {
        public IAffected AffectedArea { get; set; }

        public uint DeviceId { get; set; }

        public uint SectionId { get; set; }

        public uint ZoneId { get; set; }

        public uint SiteId { get; set; }
    }
}
