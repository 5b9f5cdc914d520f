/*
 * The result of the last finished update check. None comes first, so a state with no check yet
 * is not read as up to date.
 */
namespace Bowerbird.Logic;

/// <summary>How the last update check ended.</summary>
public enum UpdateOutcome
{
    /// <summary>No check has finished this run.</summary>
    None,
    UpToDate,
    /// <summary>A newer version was found and is downloaded, waiting for a restart.</summary>
    Found,
    Failed,
}
