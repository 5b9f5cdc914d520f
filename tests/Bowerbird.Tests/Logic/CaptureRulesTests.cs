/*
 * What the clipboard watcher keeps, the saved paste shortcut, and which dropped files are sent.
 */
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.Tests.Logic;

public sealed class CaptureRulesTests
{
    static ClipboardDecision Decide(bool text = false, bool png = false, bool bitmap = false, bool files = false,
        uint? canIncludeInHistory = null, params string[] names) =>
        ClipboardRules.Decide(new ClipboardSnapshot(text, png, bitmap, files,
            new HashSet<string>(names, StringComparer.OrdinalIgnoreCase), canIncludeInHistory)).Decision;

    [Fact]
    public void TextWinsOverImagesAndPngOverBitmaps()
    {
        Assert.Equal(ClipboardDecision.Text, Decide(text: true, png: true, bitmap: true));
        Assert.Equal(ClipboardDecision.Png, Decide(png: true, bitmap: true));
        Assert.Equal(ClipboardDecision.Dib, Decide(bitmap: true));
        Assert.Equal(ClipboardDecision.Skip, Decide(bitmap: true, files: true));
        Assert.Equal("no text or image", ClipboardRules.Decide(new ClipboardSnapshot(false, false, false, false, new HashSet<string>(), null)).Reason);
    }

    [Fact]
    public void SourcesThatOptOutAreSkipped()
    {
        Assert.Equal(ClipboardDecision.Skip, Decide(text: true, canIncludeInHistory: 0));
        Assert.Equal(ClipboardDecision.Text, Decide(text: true, canIncludeInHistory: 1));
        Assert.Equal(ClipboardDecision.Skip, Decide(text: true, names: "ExcludeClipboardContentFromMonitorProcessing"));
    }

    [Theory]
    [InlineData("Tr0ub4dor&3x")]
    [InlineData("ghp_abcdefghijklmnopqrstuvwxyz0123456789")]
    [InlineData("eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2lnbmF0dXJl")]
    [InlineData("-----BEGIN OPENSSH PRIVATE KEY-----\nb3BlbnNzaC1rZXk=\n-----END OPENSSH PRIVATE KEY-----")]
    public void SecretsAreSkippedOnlyWhenAsked(string secret)
    {
        Assert.False(ClipboardRules.KeepsText(secret, skipSecrets: true));
        Assert.True(ClipboardRules.KeepsText(secret, skipSecrets: false));
    }

    [Theory]
    [InlineData("Meet at 10:30, Room B!")]
    [InlineData("https://Example.com/Path1?x=Y")]
    [InlineData("John.Doe2@Example.com")]
    [InlineData(@"C:\Users\Alice\Report2024!.docx")]
    [InlineData("password")]
    public void OrdinaryTextIsKept(string text) => Assert.True(ClipboardRules.KeepsText(text, skipSecrets: true));

    [Fact]
    public void BusyClipboardIsRetriedForTwoSeconds()
    {
        var waited = TimeSpan.Zero;
        var reads = 0;
        while (ClipboardRetry.After(++reads) is { } wait) waited += wait;
        Assert.Equal(TimeSpan.FromSeconds(2), waited);
    }

    [Fact]
    public void FileDropBlockListsWidePaths()
    {
        var block = FileDropFormat.Build([@"C:\a.txt", @"D:\b"]);
        Assert.Equal(20, BitConverter.ToInt32(block, 0));
        Assert.Equal(1, BitConverter.ToInt32(block, 16));
        Assert.Equal("C:\\a.txt\0D:\\b\0\0", System.Text.Encoding.Unicode.GetString(block, 20, block.Length - 20));
    }

    [Fact]
    public void ShortcutRoundTripsThroughStorage()
    {
        // Ctrl (MOD_CONTROL 2) + Shift (MOD_SHIFT 4) and V.
        Assert.Equal("6:86", KeyCombo.Default.StorageString);
        Assert.Equal(KeyCombo.Default, KeyCombo.FromStorage("6:86"));
        Assert.Equal(new KeyCombo(HotkeyModifiers.Alt | HotkeyModifiers.Win, 112), KeyCombo.FromStorage("9:112"));
        Assert.Equal("Win+Alt+F1", KeyCombo.FromStorage("9:112")!.Value.DisplayString);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("6")]
    [InlineData("6:86:1")]
    [InlineData("+6:86")]
    [InlineData("6:0")]
    [InlineData("6:255")]
    public void BrokenStoredShortcutsAreRefused(string? stored) => Assert.Null(KeyCombo.FromStorage(stored));

    [Fact]
    public void ShortcutProblems()
    {
        Assert.Equal("Esc can't be part of the shortcut.", new KeyCombo(HotkeyModifiers.Control, 27).Problem);
        Assert.Equal("Include Ctrl, Alt or Win in the shortcut.", new KeyCombo(HotkeyModifiers.Shift, 65).Problem);
        Assert.Null(new KeyCombo(HotkeyModifiers.None, 116).Problem);
        Assert.True(new KeyCombo(HotkeyModifiers.Control, 86).IsReserved);
        Assert.False(KeyCombo.Default.IsReserved);
    }

    [Fact]
    public void DropSendsFilesAndNamesWhatItRefuses()
    {
        var plan = DropPlan.For([new("/d/a.txt", false, 10), new("/d/photos", true, 0), new("/d/big.iso", false, 3_000_000_000)],
            2_147_483_648L, null);

        Assert.Equal(["/d/a.txt"], plan.Send);
        Assert.Equal("2 items weren't sent: folders and files larger than 2 GB can't be sent", plan.Refusal);
    }

    [Fact]
    public void DropRefusalsNameTheFolderOrThePlan()
    {
        var free = new GroupLimits(GroupPlan.Free, null, 1_000_000, 100_000, 30);

        Assert.Equal("Couldn't send “photos”: folders can't be sent",
            DropPlan.For([new("/d/photos/", true, 0)], 2_147_483_648L, null).Refusal);
        var plan = DropPlan.For([new("/d/big.zip", false, 200_000), new("/d/small.txt", false, 5)], 2_147_483_648L, free);
        Assert.Equal(["/d/small.txt"], plan.Send);
        Assert.Equal("Couldn't send “big.zip”. " + PlanMessages.FileTooLarge(GroupPlan.Free, 100_000), plan.Refusal);
        Assert.Null(DropPlan.For([new("/d/small.txt", false, 5)], 2_147_483_648L, free).Refusal);
    }
}
