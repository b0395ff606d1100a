using System.Runtime.CompilerServices;

namespace CyreTra.Core.GrasshopperCapabilities;

/// <summary>
/// Probe of the in-process Grasshopper editor state.
///
/// <para>
/// <see cref="IsGrasshopperEditorOpen"/> reads <c>Grasshopper.Instances.DocumentEditor</c> and
/// inspects the editor's <c>Visible</c> property through reflection.
/// </para>
///
/// <para>
/// The method is marked <see cref="MethodImplOptions.NoInlining"/> so that the Grasshopper
/// references stay inside its own method body and are not inlined into its callers.
/// </para>
/// </summary>
internal static class GrasshopperPlugInProbe
{
    /// <summary>
    /// Returns true when <c>Grasshopper.Instances.DocumentEditor</c> exists and is visible.
    /// Any failure is reported as false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool IsGrasshopperEditorOpen()
    {
        try
        {
            var editor = Grasshopper.Instances.DocumentEditor;
            if (editor == null) return false;
            // The property is looked up by name; a missing or unreadable property counts as
            // closed.
            var visibleProp = editor.GetType().GetProperty("Visible");
            // A null or non-bool value throws on the unboxing cast, which the catch turns into
            // false.
            return visibleProp is not null && visibleProp.CanRead && (bool)visibleProp.GetValue(editor)!;
        }
        catch
        {
            return false;
        }
    }
}
