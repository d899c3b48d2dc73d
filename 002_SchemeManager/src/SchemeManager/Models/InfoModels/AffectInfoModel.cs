/*
 * Affect record whose byte Class sets section and zone state through the lowest value.
 */
namespace SchemeManager.Models.InfoModels
{
    public class AffectInfoModel
    {
        public uint Id { get; set; }

        public byte Class { get; set; }

        public string Description { get; set; }
    }
}
