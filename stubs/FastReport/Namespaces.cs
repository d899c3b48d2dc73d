// Stand-in for FastReport (not served here): the ArmCross files import these namespaces but use none of
// their types; these internal types only make the namespaces exist.
namespace FastReport.Data
{
    internal static class NamespaceAnchor
    {
    }
}

namespace FastReport.Editor
{
    internal static class NamespaceAnchor
    {
    }
}

namespace FastReport.Export.Html
{
    internal static class NamespaceAnchor
    {
    }
}

namespace FastReport.Utils
{
    internal static class NamespaceAnchor
    {
    }
}
