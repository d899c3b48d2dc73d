/*
 * Enumerates seven site filter categories; the members take implicit values 0 through 6.
 */
namespace ArmCross.Models.SiteFilterModels
{
    public enum SiteFilterTypes
    {
        SiteType,

        SiteCategory,

        Contract,

        Delegation,

        Channel,

        District,

        Deploy
    }
}
