/*
 * The question asked before a join link moves this PC into the history it names. Joining sends
 * the items already on this PC to that history, so the wording says so, and says that an existing
 * history is left.
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

/// <summary>The title and message of the join-link confirmation.</summary>
public sealed class JoinLinkPrompt
{
    public string Title { get; }
    public string Message { get; }

    public JoinLinkPrompt(bool alreadySyncing, int localItemCount)
    {
        Title = alreadySyncing ? L10n.S("Switch to another history?") : L10n.S("Join this history?");
        var join = alreadySyncing
            ? L10n.S("This PC leaves its current history and joins the one from the link.")
            : L10n.S("This PC joins the history from the link.");
        var items = localItemCount switch
        {
            0 => L10n.S("It then shows what you copy on your other devices."),
            1 => L10n.S("The 1 item on this PC is added to it and appears on your other devices."),
            _ => L10n.F("The {0} items on this PC are added to it and appear on your other devices.", localItemCount),
        };
        Message = join + " " + items;
    }
}
