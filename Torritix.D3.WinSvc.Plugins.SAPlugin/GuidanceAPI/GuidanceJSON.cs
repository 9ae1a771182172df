/*
 * Shapes of the guidance service's JSON reply: a list of entries, each with a name, icon address,
 * link, headings and ordered step groups of plain-text steps. Property names follow the JSON keys.
 */
namespace Torritix.D3.WinSvc.Plugins.SAPlugin.GuidanceAPI
{
    public class StepGroupJson
    {
        public string title { get; set; }
        public string[] steps { get; set; }
    }

    public class GuidanceJson
    {
        public string sku { get; set; }
        public string entitlementId { get; set; }
        public string name { get; set; }
        public string icon { get; set; }
        public string goToUrl { get; set; }
        public string header { get; set; }
        public string subHeader { get; set; }
        public StepGroupJson[] stepGroups { get; set; }
    }

    public class GuidanceListJson
    {
        public GuidanceJson[] guidanceInstances { get; set; }
    }
}
