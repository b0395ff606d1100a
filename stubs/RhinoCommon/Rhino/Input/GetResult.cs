// Stand-in for RhinoCommon (the CAD host's API): the outcome of a command-line prompt.
namespace Rhino.Input
{
    public enum GetResult
    {
        /// <summary>The user cancelled (Escape).</summary>
        Cancel = 1,
        /// <summary>The user pressed Enter without an answer.</summary>
        Nothing = 2,
        /// <summary>The user picked a command-line option.</summary>
        Option = 3,
    }
}
