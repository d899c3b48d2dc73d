// Stand-in for the WkHtmlToPdfDotNet package (not served here): the callers import WkHtmlToPdfDotNet.Contracts
// but use none of its types; this internal type only makes the namespace exist.
namespace WkHtmlToPdfDotNet.Contracts
{
    internal static class NamespaceAnchor
    {
    }
}
