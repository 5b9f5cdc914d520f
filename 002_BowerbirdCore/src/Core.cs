/*
 * Parses a shared group's settings from a JSON object into a record, defines the app's colour
 * looks with a lookup by id, and supplies a JSON string encoder plus the wire text for the pin
 * sort preference. Settings parsing reads usage first, because the quota it finds is passed on
 * when limits are parsed. The looks list is fixed, and its first entry doubles as the fallback for
 * unknown ids.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Bowerbird.Core;

public sealed record GroupSettings(KeepHistory? Retention, GroupUsage? Usage, int? PrefsRev = null, GroupPlan Plan = GroupPlan.Free, GroupLimits? Limits = null)
{
    /// <summary>
    /// Throws JsonException when the input is not an object or has no retention string; the other
    /// fields are optional.
    /// </summary>
    public static GroupSettings FromJson(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object)
            throw new JsonException("Settings is not an object.");
        var retStr = Json.String(o, "retention") ?? throw new JsonException("Settings without retention.");
        GroupUsage? usage = null;
        // Usage is kept only when the usage object carries "bytes"; otherwise it stays null.
        if (o.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object
            && Json.Long(u, "bytes") is { } used)
        {
            // A missing quota or autoBudget becomes 0 and a negative byte count is raised to 0, so
            // bytes -5 with no quota yields GroupUsage(0, 0, 0).
            var quota = Json.Long(u, "quota") ?? 0;
            var autoBudget = Json.Long(u, "autoBudget") ?? 0;
            usage = new GroupUsage(Math.Max(0, used), quota, autoBudget);
        }
        // The revision is clamped into the int range, so 5000000000 becomes int.MaxValue and -3
        // becomes 0.
        var prefsRev = Json.Long(o, "prefsRev") is { } pr
            ? (int?)Math.Clamp(pr, 0, int.MaxValue) : null;
        // Passes the parsed quota, or 0 when usage is absent.
        GroupLimits? limits = o.TryGetProperty("limits", out var lim)
            ? GroupLimits.FromJson(lim, usage?.Quota ?? 0) : null;
        // The tier name rides only for the host's wording, and the limits object above is the
        // authority.
        var plan = limits?.Plan ?? GroupPlanValues.Parse(Json.String(o, "plan"));
        return new GroupSettings(KeepHistoryValues.Parse(retStr), usage, prefsRev, plan, limits);
    }
}

public sealed record Look(string Id, string EnglishName, LookPalette Light, LookPalette Dark)
{
    /// <summary>
    /// Order matters: Paper reads index 0, and FromId falls back to it.
    /// </summary>
    public static readonly IReadOnlyList<Look> All =
    [
        new("paper", "Paper",
            Light: new(0xF7F4EC, 0xFFFFFF, 0xEFEBE1, 0x1B1E33, 0x2F4FE0),
            Dark: new(0x17181F, 0x20222B, 0x2A2D38, 0xECEAE3, 0x8AA0FF)),
        new("moss", "Moss",
            Light: new(0xEEF1E6, 0xFBFCF7, 0xE1E7D4, 0x1F2A1E, 0x3A7434),
            Dark: new(0x141A14, 0x1C241C, 0x273127, 0xE4EADF, 0x9BD08C)),
        new("shell", "Shell",
            Light: new(0xF6EEF0, 0xFFFBFC, 0xECDDE2, 0x33202B, 0xA8326A),
            Dark: new(0x1D1519, 0x271C21, 0x34262D, 0xF0E4E8, 0xF08FB5)),
        new("slate", "Slate",
            Light: new(0xECEFF1, 0xFFFFFF, 0xDDE3E7, 0x1E2830, 0x0C727C),
            Dark: new(0x13181C, 0x1B2227, 0x263038, 0xE3E9EC, 0x6FD0D8)),
        new("satin", "Satin",
            Light: new(0xE9EBFB, 0xFFFFFF, 0xD9DDF6, 0x14183D, 0x3A3FD0),
            Dark: new(0x0F1230, 0x181C45, 0x232859, 0xE8E9FF, 0xA9B4FF)),
        new("straw", "Straw",
            Light: new(0xF3EEE2, 0xFFFDF8, 0xE8E0CF, 0x2A2418, 0x8F5400),
            Dark: new(0x1A1712, 0x242019, 0x302A21, 0xEEE7DA, 0xE9B45C)),
        new("plum", "Plum",
            Light: new(0xF3EEF5, 0xFFFFFF, 0xE5DCEA, 0x251A2E, 0x7A3DB8),
            Dark: new(0x17121D, 0x211A29, 0x2D2437, 0xECE5F2, 0xC79BF2)),
        new("charcoal", "Charcoal",
            Light: new(0xF1F1EF, 0xFFFFFF, 0xE3E3E0, 0x161616, 0x2B2B2B),
            Dark: new(0x0F0F0F, 0x1A1A1A, 0x272727, 0xF1F1EF, 0xE6E6E2)),
    ];

    public static Look Paper => All[0];

    public string Title => L10n.S(EnglishName);

    public LookPalette Palette(bool dark) => dark ? Dark : Light;

    // Unknown ids fall back to paper.
    public static Look FromId(string? id) => All.FirstOrDefault(l => l.Id == id) ?? Paper;
}

public readonly record struct LookPalette(uint Panel, uint Card, uint Hover, uint Text, uint Accent);

/// <summary>
/// Escapes only control characters below 0x20, the double quote and the backslash, and passes every
/// other character, including non-ASCII, through unchanged.
/// </summary>
internal sealed class MinimalJsonEncoder : JavaScriptEncoder
{
    public static readonly MinimalJsonEncoder Instance = new();

    public override int MaxOutputCharactersPerInputCharacter => 6;

    public override bool WillEncode(int unicodeScalar)
        => unicodeScalar < 0x20 || unicodeScalar == '"' || unicodeScalar == '\\';

    /// <summary>
    /// Scans UTF-16 units with the same test as WillEncode and returns the first index that needs
    /// escaping, or -1 if none does.
    /// </summary>
    public override unsafe int FindFirstCharacterToEncode(char* text, int textLength)
    {
        for (var i = 0; i < textLength; i++)
        {
            var ch = text[i];
            if (ch < ' ' || ch == '"' || ch == '\\')
                return i;
        }
        return -1;
    }

    public override unsafe bool TryEncodeUnicodeScalar(int unicodeScalar, char* buffer, int bufferLength, out int numberOfCharactersWritten)
    {
        var escaped = unicodeScalar switch
        {
            '\n' => "\\n",
            '\r' => "\\r",
            '\t' => "\\t",
            '\b' => "\\b",
            '\f' => "\\f",
            < 0x20 => "\\u" + unicodeScalar.ToString("x4", CultureInfo.InvariantCulture),
            '"' => "\\\"",
            '\\' => "\\\\",
            _ => char.ConvertFromUtf32(unicodeScalar),
        };
        // When the buffer is too short, nothing is written and false is returned, so the caller
        // can retry with more room.
        if (escaped.Length > bufferLength)
        {
            numberOfCharactersWritten = 0;
            return false;
        }
        for (var i = 0; i < escaped.Length; i++)
            buffer[i] = escaped[i];
        numberOfCharactersWritten = escaped.Length;
        return true;
    }
}

/// <summary>The sort preference's values on the wire.</summary>
public static class PinSortText
{
    /// <summary>
    /// Every value other than Custom is written as "recent".
    /// </summary>
    public static string Wire(this PinSort sort) => sort == PinSort.Custom ? "custom" : "recent";

    /// <summary>
    /// Matching is exact and case-sensitive, so null, "Recent" or any other text gives null.
    /// </summary>
    public static PinSort? Parse(string? wire) => wire switch
    {
        "recent" => PinSort.Recent,
        "custom" => PinSort.Custom,
        _ => null,
    };
}
