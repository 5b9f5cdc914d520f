/*
 * Decides whether a Delete or Backspace press in a panel deletes the selected item. A press that
 * edits the search text stays with the field. Once the field is empty, held-down repeats and quick
 * presses that carry on the same burst are swallowed, so clearing the search never runs on into
 * deleting items. Any other key ends the burst.
 */
namespace Bowerbird.Logic;

/// <summary>The modifiers held with a delete key: none, Ctrl alone, or anything else.</summary>
public enum DeleteModifier { None, Ctrl, Other }

/// <summary>What becomes of a delete key press.</summary>
public enum DeleteDecision
{
    /// <summary>The search field gets the key.</summary>
    PassToField,
    /// <summary>The key is swallowed.</summary>
    Ignore,
    /// <summary>The selected item is deleted.</summary>
    Delete,
}

/// <summary>Keeps delete keys that were meant for the search field from deleting items.</summary>
public sealed class DeleteKeyGuard
{
    /// <summary>A press this soon after the last one that edited the search counts as the same burst.</summary>
    private const double BurstSeconds = 0.5;

    /// <summary>When the current burst of search-editing presses last had a press; null when there is none.</summary>
    private double? _burstAt;

    /// <summary>Another key was pressed: the next delete press starts fresh.</summary>
    public void NoteOtherKey() => _burstAt = null;

    public void Reset() => _burstAt = null;

    public DeleteDecision Decide(DeleteModifier modifier, bool isRepeat, bool searchIsEmpty, double timeSeconds)
    {
        // Shift, Alt and other combinations are left to the system. Ctrl counts as a plain press,
        // so Ctrl+Backspace still deletes a word while the search has text.
        if (modifier == DeleteModifier.Other) return DeleteDecision.PassToField;
        if (!searchIsEmpty)
        {
            _burstAt = timeSeconds;
            return DeleteDecision.PassToField;
        }
        // Repeats never delete; one that follows search editing keeps that burst going.
        if (isRepeat)
        {
            if (_burstAt is not null) _burstAt = timeSeconds;
            return DeleteDecision.Ignore;
        }
        if (_burstAt is { } last && timeSeconds - last < BurstSeconds)
        {
            _burstAt = timeSeconds;
            return DeleteDecision.Ignore;
        }
        _burstAt = null;
        return DeleteDecision.Delete;
    }
}
