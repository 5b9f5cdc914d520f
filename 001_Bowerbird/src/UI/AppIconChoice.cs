/*
 * Holds which Bowerbird icon is chosen, plain or gold, where any window or icon code can read it.
 * AppModel sets it from the stored preference at start and whenever the choice changes.
 */
namespace Bowerbird.UI;

/// <summary>The app-wide icon choice.</summary>
internal static class AppIconChoice
{
    /// <summary>True when the gold bird is chosen (a Pro look).</summary>
    public static bool Gold { get; set; }
}
