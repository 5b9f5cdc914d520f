/*
 * The common face of the history panels (the strip, the tray panel, the side shelf and the search
 * window), so AppController can show, hide and steer whichever one the layout picks. Every
 * implementation is a Window.
 */
using Bowerbird.Logic;

namespace Bowerbird.UI;

/// <summary>A history panel AppController can show, hide and steer.</summary>
internal interface IHistoryPanel
{
    /// <summary>Whether the panel is on screen.</summary>
    bool IsShown { get; }

    /// <summary>The panel's own model: its filter, search and selection.</summary>
    StripModel Model { get; }

    /// <summary>Raised after the panel is presented.</summary>
    event Action? Shown;

    /// <summary>Raised after the panel is hidden.</summary>
    event Action? Hidden;

    /// <summary>Presents the panel; when already shown, only refocuses it.</summary>
    void ShowPanel();

    /// <summary>Hides the panel; does nothing when already hidden.</summary>
    void HidePanel();

    /// <summary>Shows the "drop files here" overlay.</summary>
    void ShowDropHint();
}
