/*
 * Resolves the update feed location and the signing key from assembly metadata baked into the
 * executable, each read once in a static initializer. A missing or empty feed entry falls back to
 * Default.
 */
namespace Bowerbird.Updates;

// Where Bowerbird looks for updates, and the key its feed must be signed with.
internal static class UpdateFeed
{
    public const string Default = "https://feed.example/updates/";

    // Where the baked-in release metadata pointed (BowerbirdUpdateFeed), else
    // the default.
    public static string Location { get; } =
        Metadata("BowerbirdUpdateFeed") is { Length: > 0 } url ? url : Default;

    // The public key this copy trusts for its update feed, read from the
    // BowerbirdUpdateKey metadata item the release build bakes into the
    // executable. Without one no verified feed is shipping, and the app takes
    // nothing from it (updates are off).
    public static byte[]? TrustedKey { get; } =
        Core.SignedFeed.ParsePublicKey(Metadata("BowerbirdUpdateKey"));

    /// <summary>
    /// Takes the first metadata attribute whose key matches, or null when none does.
    /// </summary>
    static string? Metadata(string key) =>
        typeof(UpdateFeed).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
}
