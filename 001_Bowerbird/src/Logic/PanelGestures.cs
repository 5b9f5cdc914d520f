/*
 * Small state machines behind a panel's mouse gestures: when a deactivated panel hides, what a
 * file drag waiting on its download does next, and which tray click only closed the panel.
 */
namespace Bowerbird.Logic;

/// <summary>Whether a panel stays or hides.</summary>
public enum DismissAction { Keep, Hide }

/// <summary>
/// Hides a panel that lost focus, unless the mouse button is down: then a gesture (a click
/// elsewhere, a drag towards the panel) is in flight, and the panel is watched until the button
/// comes up. Released outside the panel, it hides; released over it, it stays.
/// </summary>
public sealed class StripDismissal
{
    /// <summary>True while a deactivation waits for the mouse button to come up.</summary>
    public bool IsWatching { get; private set; }

    public void Activated() => IsWatching = false;

    public void Reset() => IsWatching = false;

    public DismissAction Deactivated(bool primaryDown)
    {
        IsWatching = primaryDown;
        return primaryDown ? DismissAction.Keep : DismissAction.Hide;
    }

    /// <summary>One poll while watching; once the button is up the watch ends.</summary>
    public DismissAction Tick(bool primaryDown, bool cursorOver)
    {
        if (!IsWatching || primaryDown) return DismissAction.Keep;
        IsWatching = false;
        return cursorOver ? DismissAction.Keep : DismissAction.Hide;
    }
}

/// <summary>The next step of a file drag that waits on its download.</summary>
public enum PendingDragStep { Wait, Start, GiveUp }

public static class PendingFileDrag
{
    /// <summary>A failed or cancelled download, or a released button, gives up; a finished download
    /// with the button still down starts the drag; anything else waits.</summary>
    public static PendingDragStep Next(bool buttonDown, bool downloaded, bool failedOrCanceled)
    {
        if (failedOrCanceled || !buttonDown) return PendingDragStep.GiveUp;
        return downloaded ? PendingDragStep.Start : PendingDragStep.Wait;
    }
}

/// <summary>
/// A click on the tray icon while its panel is open first deactivates the panel, which hides it,
/// and then arrives as an open request. The guard swallows that one request.
/// </summary>
public sealed class ReopenGuard
{
    private static readonly TimeSpan Window = TimeSpan.FromMilliseconds(300);
    private DateTimeOffset? _hiddenAt;

    public void Hidden(DateTimeOffset at) => _hiddenAt = at;

    /// <summary>True for the first open request within 300 ms after the panel hid; each hide
    /// swallows at most one request.</summary>
    public bool SwallowsOpen(DateTimeOffset at)
    {
        if (_hiddenAt is not { } hidden) return false;
        _hiddenAt = null;
        return at >= hidden && at - hidden < Window;
    }
}
