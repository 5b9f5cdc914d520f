/*
 * A named profile is a test copy with its own instance name, e.g. "qa" gives "Bowerbird.qa", and
 * no name gives "Bowerbird.default".
 */
namespace Bowerbird.Logic;

/// <summary>A running copy's profile: its name, data folder and server.</summary>
public sealed record Profile(string? Name, string Directory, Uri? ServerUrl)
{
    public bool IsTest => Name is not null;

    public string InstanceName => "Bowerbird." + (Name ?? "default");
    public string LogPath => Path.Combine(Directory, "bowerbird.log");
}
