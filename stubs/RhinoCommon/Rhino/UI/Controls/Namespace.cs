// Stand-in for RhinoCommon (the CAD host's API): the host's own Eto controls (none of them is used by the plug-in).
namespace Rhino.UI.Controls
{
    internal static class NamespaceMarker
    {
    }
}
