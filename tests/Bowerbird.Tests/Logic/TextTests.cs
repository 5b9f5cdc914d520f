/*
 * Wording derived from state: the panel's dated sections, the update status line and the names a
 * saved clip is offered under.
 */
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.Tests.Logic;

public sealed class TextTests
{
    // A Wednesday afternoon; weeks start on Monday.
    static readonly DateTimeOffset Now = new(2024, 3, 13, 15, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each time is both the row and its own timestamp. Now, UTC and a Monday week start are fixed,
    /// so the sections depend only on the inputs.
    /// </summary>
    static IReadOnlyList<PanelRow> Rows(DateTimeOffset[] times, int pinnedLead, ItemFilter filter = ItemFilter.All) =>
        PanelRows.Build(times, t => t, pinnedLead, filter, Now, TimeZoneInfo.Utc, DayOfWeek.Monday);

    [Fact]
    public void PanelRowsPutPinnedFirstThenDatedSections()
    {
        // With a pinned lead of one, the first time (40 days back) is the pinned row. The rest
        // sort into sections: −2 min is Just now, −2 h is Today, Tuesday the 12th is Yesterday and
        // Monday the 11th is Earlier this week. Sunday the 10th falls in the previous week, so it
        // gets "March". December 1 gets "December 2023", with its year because the year differs.
        DateTimeOffset[] times =
        [
            Now.AddDays(-40), Now.AddMinutes(-2), Now.AddHours(-2), Now.AddDays(-1),
            Now.AddDays(-2), Now.AddDays(-3), new(2023, 12, 1, 0, 0, 0, TimeSpan.Zero),
        ];

        var headers = Rows(times, pinnedLead: 1).OfType<PanelRow.Header>().ToList();

        Assert.Equal(new PanelRow.Header("Pinned", ShowAllPinned: true), headers[0]);
        Assert.Equal(["Just now", "Today", "Yesterday", "Earlier this week", "March", "December 2023"],
            headers.Skip(1).Select(h => h.Title));
        // Every time gives one item row, and every header adds a row: 7 items plus 7 headers make
        // 14.
        Assert.Equal(times.Length + headers.Count, Rows(times, 1).Count);
    }

    [Fact]
    public void PinnedViewHasNoSections()
    {
        // In the Pinned view the rows are plain item indexes with no headers, even for times nine
        // days apart.
        Assert.Equal([new PanelRow.Item(0), new PanelRow.Item(1)],
            Rows([Now, Now.AddDays(-9)], pinnedLead: 2, ItemFilter.Pinned));
    }

    [Fact]
    public void TimelineGathersEachSectionOnce()
    {
        // Now and Now−1 min land in the same "Just now" section even though yesterday's time sits
        // between them in the input.
        var sections = Timeline.Sections([Now, Now.AddDays(-1), Now.AddMinutes(-1)], t => t, Now, TimeZoneInfo.Utc, DayOfWeek.Monday);

        Assert.Equal(["Just now", "Yesterday"], sections.Select(s => s.Title));
        Assert.Equal(2, sections[0].Items.Count);
    }

    /// <summary>
    /// Only the current version is set: no check has run yet and nothing is pending.
    /// </summary>
    static readonly UpdateState Fresh = new() { CurrentVersion = "1.0.0" };

    [Fact]
    public void UpdateStatusFollowsItsPriorities()
    {
        var checkedAt = Fresh with { LastCheck = Now.AddMinutes(-5) };

        Assert.Equal("Checks for updates automatically.", UpdateText.Status(Fresh, Now));
        // A disabled reason wins even while a check is running.
        Assert.Equal("Test profiles don't update.",
            UpdateText.Status(Fresh with { DisabledReason = UpdateText.TestProfile, Checking = true }, Now));
        // A download in progress outranks the check flag, and Progress 40 is shown as "40%".
        Assert.Equal("Downloading version 2.0.0… 40%",
            UpdateText.Status(Fresh with { DownloadingVersion = "2.0.0", Progress = 40, Checking = true }, Now));
        Assert.Equal("Checking for updates…", UpdateText.Status(checkedAt with { Checking = true }, Now));
        // The age of the last check is given relative to Now, here 5 minutes.
        Assert.Equal("Up to date · checked 5 minutes ago", UpdateText.Status(checkedAt with { LastOutcome = UpdateOutcome.UpToDate }, Now));
        Assert.Equal("Version 2.0.0 downloaded · checked 5 minutes ago",
            UpdateText.Status(checkedAt with { LastOutcome = UpdateOutcome.Found, ReadyVersion = "2.0.0" }, Now));
        // A failed check outranks the downloaded version and shows the error text in brackets.
        Assert.Equal("Couldn't check for updates (timed out) · 5 minutes ago",
            UpdateText.Status(checkedAt with { LastOutcome = UpdateOutcome.Failed, LastError = "timed out", ReadyVersion = "2.0.0" }, Now));
    }

    /// <summary>
    /// The first case drops ?, / and : and trims the spaces and newline. With no words left, the
    /// name is "Text.txt". Long text ends on a whole word: 39 characters here, where adding " dog"
    /// would make 43.
    /// </summary>
    [Theory]
    [InlineData("  What? a/b: c\n", "What ab c.txt")]
    [InlineData("???", "Text.txt")]
    [InlineData("The quick brown fox jumps over the lazy dog again and again", "The quick brown fox jumps over the lazy.txt")]
    public void TextIsSavedUnderItsOwnWords(string text, string name)
    {
        var item = new ClipItem { Id = "t", Kind = ItemKind.Text, Text = text };
        // The second value is a save-dialog filter string, "Text (*.txt)|*.txt".
        Assert.Equal((name, "Text (*.txt)|*.txt"), SaveAsText.For(item));
    }

    [Fact]
    public void ImagesAndFilesKeepTheirKindInTheName()
    {
        var jpeg = new ClipItem { Id = "i", Kind = ItemKind.Image, Image = new ClipImageInfo(ImageFormat.Jpeg, 800, 600, 1000) };
        var file = new ClipItem { Id = "f", Kind = ItemKind.File, File = new ClipFileInfo("report.pdf", "application/pdf", 10, 10, 1) };

        // An image is named by its size and gets the extension of its format. A file keeps its own
        // name with an all-files filter.
        Assert.Equal("Image 800x600.jpg", SaveAsText.For(jpeg).FileName);
        Assert.Equal(("report.pdf", "All files (*.*)|*.*"), SaveAsText.For(file));
    }
}
