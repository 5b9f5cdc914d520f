/*
 * Decides what each key press in the quick-paste strip does. A platform-neutral KeyPress carries
 * the key, the digit, the modifiers, a repeat flag and a timestamp. StripKeyRouter.Route turns it
 * into a StripRoute, a command plus a number used only by PasteNumber. Delete and Backspace are
 * decided by a DeleteKeyGuard kept inside the router. Every other key is reported to that guard
 * first, so its state carries across calls until Reset. Key and modifier combinations the switch
 * doesn't match pass through to the system.
 */
namespace Bowerbird.Logic;


/// <summary>
/// A keystroke as the strip's input source sees it, platform neutral. Mirrors the modifier and
/// key reads in Mac's ClipListView.handle(event:).
/// </summary>
public readonly record struct KeyPress(StripKey Key, int Digit = 0, bool Ctrl = false,
                                       bool Shift = false, bool Alt = false,
                                       bool IsRepeat = false, double TimeSeconds = 0);

/// <summary>Which keys the router recognizes.</summary>
public enum StripKey
{
    Other,
    /// <summary>
    /// The digit itself travels in KeyPress.Digit.
    /// </summary>
    Digit,
    Left,
    Right,
    Up,
    Down,
    Enter,
    Backspace,
    Delete,
    Z,
    Tab,
    P,
    C,
    W,
    Comma,
    Escape,
    F,
}

/// <summary>What the strip is asked to do, before the platform applies it to the window.</summary>
public enum StripCommand
{
    /// <summary>Leave the key alone, let the system handle it.</summary>
    PassThrough,

    /// <summary>Swallow the key without acting, so Windows font menu accelerators don't run.</summary>
    Swallow,
    /// <summary>
    /// Sent for Escape with any modifiers, and for Ctrl+W.
    /// </summary>
    Close,
    SelectNext,
    SelectPrevious,
    PasteSelected,
    Undo,
    /// <summary>
    /// Tab gives NextFilter and Shift+Tab gives PreviousFilter.
    /// </summary>
    NextFilter,
    PreviousFilter,
    OpenSettings,
    FocusSearch,
    TogglePin,
    Copy,

    /// <summary>Paste stack item N of 1-9. The number travels alongside.</summary>
    PasteNumber,
    /// <summary>
    /// Returned whenever the guard decides neither PassToField nor Ignore.
    /// </summary>
    Delete,
}

/// <summary>A decided action, with its shortcut reading attached.</summary>
public readonly record struct StripRoute(StripCommand Command, int Number = 0);

/// <summary>
/// Routes a strip keystroke to what the window does about it. Mirrors the switch in Mac's
/// ClipListView.handle(event:), and keeps the modifier rules here rather than in the UI:
/// Ctrl+Tab isn't a filter shortcut on Mac.
/// </summary>
public sealed class StripKeyRouter
{
    /// <summary>Decides what a keystroke does. Delete keys go through the press guard.</summary>
    public StripRoute Route(KeyPress press, bool searchIsEmpty, bool searchHasSelection)
    {
        // Ctrl+Shift or Ctrl+Alt combinations are neither plain nor ctrlOnly, so most of them fall
        // through to PassThrough.
        bool plain = !press.Ctrl && !press.Shift && !press.Alt;
        bool ctrlOnly = press.Ctrl && !press.Shift && !press.Alt;
        // This runs before the switch, so the guard also hears about keys that end up passed
        // through.
        if (press.Key != StripKey.Delete && press.Key != StripKey.Backspace)
            _guard.NoteOtherKey();

        switch (press.Key)
        {
        // Escape closes whatever modifiers are held.
        case StripKey.Escape:
            return new StripRoute(StripCommand.Close);
        // Arrow keys act only with no modifiers. Left and Up select the previous item, Right and
        // Down the next. Modified arrows pass through.
        case StripKey.Left:
            if (plain) return new StripRoute(StripCommand.SelectPrevious);
            break;
        case StripKey.Right:
            if (plain) return new StripRoute(StripCommand.SelectNext);
            break;
        case StripKey.Up:
            if (plain) return new StripRoute(StripCommand.SelectPrevious);
            break;
        case StripKey.Down:
            if (plain) return new StripRoute(StripCommand.SelectNext);
            break;
        case StripKey.Enter:
            // Enter pastes whatever modifiers are held. Held-down repeats are swallowed, so one
            // press pastes once.
            return new StripRoute(press.IsRepeat ? StripCommand.Swallow : StripCommand.PasteSelected);
        case StripKey.Backspace:
        case StripKey.Delete:
        {
            // The modifiers reduce to three cases: Shift+Delete counts as Other and Ctrl+Delete as
            // Ctrl. The guard's answer then maps to PassThrough, Swallow or Delete.
            var modifier = plain ? DeleteModifier.None : ctrlOnly ? DeleteModifier.Ctrl : DeleteModifier.Other;
            var decision = _guard.Decide(modifier, press.IsRepeat, searchIsEmpty, press.TimeSeconds);
            return new StripRoute(decision switch
            {
                DeleteDecision.PassToField => StripCommand.PassThrough,
                DeleteDecision.Ignore => StripCommand.Swallow,
                _ => StripCommand.Delete,
            });
        }
        case StripKey.Z:
            if (ctrlOnly) return new StripRoute(StripCommand.Undo);
            break;
        case StripKey.Tab:
            if (plain) return new StripRoute(StripCommand.NextFilter);
            // Shift+Tab goes to the previous filter. Ctrl+Tab matches neither branch and passes
            // through.
            if (press.Shift && !press.Ctrl && !press.Alt) return new StripRoute(StripCommand.PreviousFilter);
            break;
        case StripKey.P:
            // Only the first Ctrl+P toggles the pin. Its auto-repeats are swallowed so the pin
            // doesn't flip back and forth.
            if (ctrlOnly) return new StripRoute(press.IsRepeat ? StripCommand.Swallow : StripCommand.TogglePin);
            break;
        case StripKey.C:
            if (ctrlOnly)
            {
                // During a text selection, ctrl+C copies the selected text, as a native field does.
                if (searchHasSelection) return new StripRoute(StripCommand.PassThrough);
                // Held-down repeats are swallowed, so only the first Ctrl+C copies.
                return new StripRoute(press.IsRepeat ? StripCommand.Swallow : StripCommand.Copy);
            }
            break;
        case StripKey.W:
            if (ctrlOnly) return new StripRoute(StripCommand.Close);
            break;
        case StripKey.Comma:
            if (ctrlOnly) return new StripRoute(StripCommand.OpenSettings);
            break;
        case StripKey.F:
            if (ctrlOnly) return new StripRoute(StripCommand.FocusSearch);
            break;
        case StripKey.Digit:
            if (ctrlOnly)
            {
                // Only digits 1 to 9 count: Ctrl+3 gives PasteNumber with 3, and Ctrl+0 passes
                // through. Repeats are swallowed.
                if (press.Digit is >= 1 and <= 9)
                    return press.IsRepeat
                        ? new StripRoute(StripCommand.Swallow)
                        : new StripRoute(StripCommand.PasteNumber, press.Digit);
            }
            break;
        }
        return new StripRoute(StripCommand.PassThrough);
    }

    /// <summary>
    /// Clears the delete guard's state, so the next delete press is judged as if none came before.
    /// </summary>
    public void Reset() => _guard.Reset();

    /// <summary>
    /// One guard per router instance. It holds the state that links one Route call to the next.
    /// </summary>
    private readonly DeleteKeyGuard _guard = new();
}
