/*
 * Deleted items wait here for an undo time before the deletion becomes final. Each id gets its own
 * deadline; undo takes back the most recent one still waiting.
 */
namespace Bowerbird.Logic;

/// <summary>Deletions waiting out their undo time, in the order they were made.</summary>
public sealed class PendingDeletions
{
    private static readonly TimeSpan UndoTime = TimeSpan.FromSeconds(5);
    private readonly List<(string Id, DateTimeOffset Due)> _pending = [];

    /// <summary>Deleting an id again restarts its undo time.</summary>
    public void Add(string id, DateTimeOffset now)
    {
        _pending.RemoveAll(p => p.Id == id);
        _pending.Add((id, now + UndoTime));
    }

    /// <summary>The most recently deleted id, no longer pending; null when nothing waits.</summary>
    public string? UndoLast()
    {
        if (_pending.Count == 0) return null;
        var id = _pending[^1].Id;
        _pending.RemoveAt(_pending.Count - 1);
        return id;
    }

    public bool IsEmpty => _pending.Count == 0;

    /// <summary>The earliest deadline, when the next deletion is due.</summary>
    public DateTimeOffset? NextDeadline => _pending.Count == 0 ? null : _pending.Min(p => p.Due);

    /// <summary>The last deadline, when the undo time of every waiting deletion is over.</summary>
    public DateTimeOffset? LatestDeadline => _pending.Count == 0 ? null : _pending.Max(p => p.Due);

    /// <summary>Removes and returns the ids whose deadline has come.</summary>
    public IReadOnlyList<string> TakeDue(DateTimeOffset now)
    {
        var due = _pending.Where(p => p.Due <= now).Select(p => p.Id).ToList();
        _pending.RemoveAll(p => p.Due <= now);
        return due;
    }

    /// <summary>Removes and returns every waiting id.</summary>
    public IReadOnlyList<string> TakeAll()
    {
        var all = _pending.Select(p => p.Id).ToList();
        _pending.Clear();
        return all;
    }
}
