/*
 * Creates a new private history using the pending invite, if there is one. It falls back to an
 * invite dialog only when InviteText.AsksForInvite accepts the failure, and that dialog retries
 * creation with each code typed in.
 */
using System;
using System.Threading.Tasks;
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.UI;

/// <summary>Starting a brand-new private history: try with the pending invite code
/// and, if the server asks for one, show a dialog where it can be typed.</summary>
internal static class StartHistory
{
    /// <param name="owner">The window the invite dialog sits on.</param>
    /// <returns>The new history's code, or null if the person backed out.</returns>
    public static async Task<SyncCode?> RunAsync(System.Windows.Window? owner, AppModel app)
    {
        var invite = app.PendingInvite;
        try
        {
            // Exceptions the filter below rejects propagate unchanged to the caller.
            return await app.CreateGroupAsync(invite);
        }
        catch (Exception e) when (InviteText.AsksForInvite(e, invite != null))
        {
            Log.Info($"start new history: {((ApiException)e).Kind}, asking for an invite");
            // The dialog's box starts with the pending invite, or empty when there was none.
            var dialog = new InviteDialog(owner, invite ?? "", InviteText.ErrorFor(e),
                code => app.CreateGroupAsync(code));
            // Returns null whenever the dialog closes without a true result.
            return dialog.ShowDialog() == true ? dialog.Created : null;
        }
    }
}
