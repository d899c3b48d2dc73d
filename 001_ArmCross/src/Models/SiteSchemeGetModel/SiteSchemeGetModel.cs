using Newtonsoft.Json;

namespace ArmCross.Models.SiteSchemeGetModel
{
    /// <summary>
    /// Ответ SITE_PLAN_GET: {"site_plan"} - SVG плана площадки (ключ как у SiteModel.SitePlan в SITE_SET)
    /// </summary>
    public class SiteSchemeGetModel
    {
        [JsonProperty("site_plan")]
        public string SiteSchemeSvg { get; set; }

        public static SiteSchemeGetModel ParseModel(string packet) => DozorResponseModel<SiteSchemeGetModel>.ParseModel(packet);
    }
}
