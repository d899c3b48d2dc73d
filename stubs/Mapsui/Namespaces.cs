// Stand-in for Mapsui (not served here): the ArmCross files import these namespaces but use none of
// their types; these internal types only make the namespaces exist.
namespace Mapsui.Extensions
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Mapsui.Projections
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Mapsui.Styles.Thematics
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Mapsui.UI.Avalonia.Extensions
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Mapsui.Utilities
{
    internal static class NamespaceAnchor
    {
    }
}
