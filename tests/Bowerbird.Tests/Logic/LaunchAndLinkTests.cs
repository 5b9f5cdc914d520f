/*
 * How a launch is read: the command line into a profile, and bowerbird:// links into commands.
 */
using Bowerbird.Logic;

namespace Bowerbird.Tests.Logic;

public sealed class LaunchAndLinkTests
{
    /// <summary>
    /// A made-up root under the temp folder; Parse takes it as an argument, so every expected
    /// directory below is built from it and no real per-user folder is involved.
    /// </summary>
    static readonly string LocalAppData = Path.Combine(Path.GetTempPath(), "local");

    [Fact]
    public void PlainLaunchUsesTheDefaultProfile()
    {
        // An empty argument list gives the default: no profile name, no server, no login flag and
        // no link.
        var options = LaunchOptions.Parse([], LocalAppData);

        Assert.Equal(new Profile(null, Path.Combine(LocalAppData, "Bowerbird"), null), options.Profile);
        Assert.False(options.AtLogin);
        Assert.Null(options.Link);
        // The default profile has a null name, yet its instance name still carries the "default"
        // suffix.
        Assert.Equal("Bowerbird.default", options.Profile.InstanceName);
    }

    [Fact]
    public void LoginStartAndLinkAreRead()
    {
        // The login flag and a link can share one command line, and the link comes back as the
        // exact string given.
        var options = LaunchOptions.Parse(["--at-login", "bowerbird://settings"], LocalAppData);

        Assert.True(options.AtLogin);
        Assert.Equal("bowerbird://settings", options.Link);
    }

    [Fact]
    public void TestProfileGetsItsOwnFolderAndServer()
    {
        // Naming a profile puts its folder beside the default one as "Bowerbird.<name>" instead of
        // "Bowerbird", and only then is the --server address kept.
        var profile = LaunchOptions.Parse(["--profile", "qa", "--server", "http://127.0.0.1:5080/"], LocalAppData).Profile;

        Assert.True(profile.IsTest);
        Assert.Equal(Path.Combine(LocalAppData, "Bowerbird.qa"), profile.Directory);
        Assert.Equal(new Uri("http://127.0.0.1:5080/"), profile.ServerUrl);
        Assert.Equal("Bowerbird.qa", profile.InstanceName);
    }

    [Fact]
    public void ServerCountsOnlyForATestProfile()
    {
        // Without --profile, the server address is dropped. The unrecognised "--veloapp-updated"
        // flag does not make Parse throw.
        var profile = LaunchOptions.Parse(["--server", "http://127.0.0.1:5080/", "--veloapp-updated"], LocalAppData).Profile;

        Assert.False(profile.IsTest);
        Assert.Null(profile.ServerUrl);
    }

    [Fact]
    public void PublicLinksParseWithoutTestHooks()
    {
        // The second argument to Parse turns test-only links on or off. Surrounding spaces and an
        // upper-case host are accepted here.
        Assert.Equal(new DeepLink.Join("ABCD-2345", false), DeepLink.Parse(" bowerbird://JOIN?code=ABCD-2345&confirm=1 ", false));
        Assert.Equal(new DeepLink.Settings(), DeepLink.Parse("bowerbird://settings", false));
        // Invite codes are normalised whether they come as a path or as a code parameter:
        // "ab12cd34" and "ab12 cd34" both become "AB12-CD34", upper-cased with a dash after four
        // characters.
        Assert.Equal(new DeepLink.Invite("AB12-CD34"), DeepLink.Parse("bowerbird://invite/ab12cd34", false));
        Assert.Equal(new DeepLink.Invite("AB12-CD34"), DeepLink.Parse("bowerbird://invite?code=ab12 cd34", false));
    }

    [Fact]
    public void TestHooksNeedATestProfile()
    {
        // With test links off, the paste link is unknown and gives null. With them on, the n
        // parameter becomes the item number.
        Assert.Null(DeepLink.Parse("bowerbird://paste?n=2", false));
        Assert.Equal(new DeepLink.Item(ItemAction.Paste, 2), DeepLink.Parse("bowerbird://paste?n=2", true));
        // The mode value "shelf" maps to PanelLayout.SideShelf.
        Assert.Equal(new DeepLink.Layout(PanelLayout.SideShelf), DeepLink.Parse("bowerbird://layout?mode=shelf", true));
        // Even with test links on, a file link with action Open gives null.
        Assert.Null(DeepLink.Parse("bowerbird://file?action=Open", true));
    }

    /// <summary>
    /// A null input, a missing scheme, another scheme or an unknown host all give null rather than
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("settings")]
    [InlineData("https://settings")]
    [InlineData("bowerbird://nonsense")]
    public void MalformedLinksParseToNull(string? url) => Assert.Null(DeepLink.Parse(url, false));
}
