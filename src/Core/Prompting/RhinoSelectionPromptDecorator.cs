using System;
using System.Linq;

namespace CyreTra.Core.Prompting;

/// <summary>
/// Injects a one-line summary of the current Rhino selection so the agent knows
/// what's already picked when the user says things like "smooth this curve" or
/// "extrude these surfaces". Only fires while a selection is non-empty — there's
/// no equivalent of the GH <c>status="closed"</c> marker because absence is the
/// signal here. Skipped inside the internal tool-result relay (the cached loop
/// must stay byte-identical) via the
/// <see cref="PromptDecorationContext.IsToolResultInjection"/> check.
/// </summary>
public class RhinoSelectionPromptDecorator : IPromptDecorator
{
    public const string TagName = "melratia:system";
    public const string SourceKey = "rhino_selection";

    // Most-impactful-first — matches the order users intuit when they say "the
    // X that I picked." Types not listed here sort to the end.
    private static readonly string[] Order = new[]
    {
        "curve", "brep", "surface", "polysurface", "extrusion",
        "subd", "mesh",
        "point", "pointcloud",
        "block", "blockinstance",
        "annotation", "hatch", "light"
    };

    public string Decorate(string prompt, PromptDecorationContext ctx)
    {
        if (ctx.IsToolResultInjection)
        {
            return prompt;
        }
        if (string.IsNullOrEmpty(prompt))
        {
            return prompt;
        }

        // The null fallback covers a default-constructed context, whose list is null.
        var parts = (ctx.SelectionCounts ?? Array.Empty<(string, int)>())
            .Where(c => c.Count > 0)
            .OrderBy(c => Rank(c.TypeName.ToLowerInvariant()))
            .Select(c =>
            {
                // Lower-casing both here and in Rank means "Curve" and "curve" rank and display
                // the same way.
                var singular = c.TypeName.ToLowerInvariant();
                // Only a count of exactly 1 stays singular. For example, ("Mesh", 3) becomes "3
                // meshes".
                var label = c.Count == 1 ? singular : Plural(singular);
                return $"{c.Count} {label}";
            })
            .ToList();

        // If every count is zero or the list is empty, no tag is added. A missing tag means
        // nothing is selected.
        if (parts.Count == 0)
        {
            return prompt;
        }

        var body = string.Join(", ", parts);
        return $"<{TagName} source=\"{SourceKey}\">{body}</{TagName}>\n\n{prompt}";
    }

    private static int Rank(string singular)
    {
        // "control point" sorts after every other type.
        if (singular == "control point") return int.MaxValue;
        var idx = Array.IndexOf(Order, singular);
        return idx < 0 ? Order.Length : idx;
    }

    /// <summary>
    /// This adds "es" after s, x, z, ch or sh, and "s" otherwise. For example, "mesh" becomes
    /// "meshes" and "control point" becomes "control points".
    /// </summary>
    private static string Plural(string singular)
    {
        if (singular.EndsWith("s") || singular.EndsWith("x") || singular.EndsWith("z") ||
            singular.EndsWith("ch") || singular.EndsWith("sh")) return singular + "es";
        return singular + "s";
    }
}
