/*
 * Keeps the invite prompt's fixed messages and maps sync-service exceptions onto them, so callers
 * decide from one error whether to show the prompt and which line to put on it; all other errors
 * fall through to UserFacingError.
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

/// <summary>
/// Invite-code wording and error handling, kept in one place so every
/// window says the same things.
/// </summary>
public static class InviteText
{
    public const string Title = "Enter your invite code";

    public const string Prompt = "Bowerbird is in beta. Enter your invite code.";
    public const string AskLink = "Ask for an invite";

    public const string Invalid = "That invite code isn't valid or was already used.";
    public const string TooManyWrong = "Too many wrong codes. Try again in an hour.";
    public const string BadFormat =
        "That doesn't look like an invite code. It has 8 letters and digits, like XXXX-XXXX.";

    /// <summary>Too many rotations in a short time; the device kept its old code.</summary>
    public const string TooManyRotations = "Too many tries. Try again later.";

    /// <summary>True when the error means the invite prompt is wanted: no invite,
    /// a wrong one, or too many wrong tries after one was sent.</summary>
    public static bool AsksForInvite(Exception error, bool inviteSent) =>
        error is ApiException { Kind: ApiErrorKind.InviteRequired or ApiErrorKind.InviteInvalid }
        || (inviteSent && error is ApiException { Kind: ApiErrorKind.RateLimited });

    /// <summary>
    /// Checked in order: a missing invite gives no message, an invalid one gives Invalid, any rate
    /// limit gives TooManyWrong whether or not an invite was sent, a network failure gives the
    /// connection message, and everything else, including non-ApiException errors, gets the generic
    /// text.
    /// </summary>
    public static string? ErrorFor(Exception error) =>
        error is ApiException { Kind: ApiErrorKind.InviteRequired }
            ? null // this very prompt is the fix; a banner over it would say nothing
            : error is ApiException { Kind: ApiErrorKind.InviteInvalid }
                ? Invalid
                : error is ApiException { Kind: ApiErrorKind.RateLimited }
                    ? TooManyWrong
                    : error is ApiException api && api.IsNetwork
                        ? L10n.S("Can't reach the sync server. Check your connection and try again.")
                        : UserFacingError.Message(error);

    /// <summary>
    /// Only a rate limit gets its own wording here; every other failure uses the generic message.
    /// </summary>
    public static string NewSyncCodeError(Exception error) =>
        error is ApiException { Kind: ApiErrorKind.RateLimited }
            ? TooManyRotations
            : UserFacingError.Message(error);
}
