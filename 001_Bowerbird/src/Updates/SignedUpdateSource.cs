/*
 * Implements Velopack's update source so that the release feed must pass signature verification
 * before Velopack parses it. GetReleaseFeed reads the channel's feed and signature through
 * ReadAsync, which uses HTTP for http(s) locations and the file system otherwise. It passes both
 * to SignedFeed.Verify, and only on success turns the feed bytes into Velopack's asset feed.
 * Package downloads go to a stock web or file source rooted at the same location.
 */
using System.Net;
using System.Text;
using Bowerbird.Core;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Bowerbird.Updates;

// An update source that only hands Velopack a feed whose signature verifies
// against the keys this copy trusts (SignedFeed), and takes the packages from
// the same place as the feed.
// A feed that doesn't verify is not a feed: the check fails, and Velopack
// never sees the unverified bytes.
internal sealed class SignedUpdateSource : IUpdateSource
{
    private readonly string _location;
    private readonly IReadOnlyList<byte[]> _keys;
    private readonly IUpdateSource _packages;
    private readonly Uri? _baseUri;
    private readonly IFileDownloader _downloader = new HttpClientFileDownloader();

    public SignedUpdateSource(string location, IReadOnlyList<byte[]> trustedKeys)
    {
        _location = location;
        _keys = trustedKeys;

        // Packages come from where the feed is: over http(s) next to it, else
        // from its folder.
        if (Uri.TryCreate(location, UriKind.Absolute, out var web) &&
            (web.Scheme == Uri.UriSchemeHttps || web.Scheme == Uri.UriSchemeHttp))
        {
            // A trailing slash makes the location resolve as a directory; without it, new
            // Uri(base, name) would replace the last path segment instead of adding to it.
            _baseUri = web.AbsoluteUri.EndsWith('/') ? web : new Uri(web.AbsoluteUri + "/");
            _packages = new SimpleWebSource(_baseUri, _downloader, 30);
            return;
        }
        // Anything that isn't an absolute http or https URI is treated as a folder path.
        _packages = new SimpleFileSource(new DirectoryInfo(location));
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel,
        Guid? stagingId = null, Velopack.VelopackAsset? latestLocalRelease = null)
    {
        // The feed and its signature are two reads, so a publish midway through
        // them is where a mismatch comes from. That's a refusal too, but the
        // first time a second read a moment later is tried.
        for (var attempt = 1; ; attempt++)
        {
            var feed = await ReadAsync(SignedFeed.FeedName(channel), required: true).ConfigureAwait(false);
            // The signature is read as optional, so a missing one reaches Verify as an empty array
            // and the refusal comes from verification, not from the read.
            var signature = await ReadAsync(SignedFeed.SignatureName(channel), required: false).ConfigureAwait(false);
            try
            {
                var manifest = SignedFeed.Verify(feed, signature, channel, _keys);
                Log.Info($"update: feed signature ok (channel {channel}, newest {manifest.Version}, signed {manifest.SignedAt})");
                // The bytes parsed here are the same bytes that were verified, not a second read.
                return VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(feed));
            }
            catch (FeedVerificationException e) when (e.Reason == FeedRefusal.FeedMismatch && attempt == 1)
            {
                Log.Info("update: the feed and its signature don't match yet; reading them again");
                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch (FeedVerificationException e)
            {
                Log.Error($"update: refused the update feed at {_location} ({e.Reason}): {e.Message}");
                throw new UpdateFeedRefusedException(e);
            }
        }
    }

    public Task DownloadReleaseEntry(IVelopackLogger logger, Velopack.VelopackAsset releaseEntry,
        string localFile, Action<int>? progress, CancellationToken cancelToken) =>
        _packages.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);

    // An empty array: there's no signature file at all (only allowed where it
    // isn't required).
    private async Task<byte[]> ReadAsync(string name, bool required)
    {
        if (_baseUri != null)
        {
            // A 404 is tolerated only for optional reads; every other error goes to the caller.
            try { return await _downloader.DownloadBytes(new Uri(_baseUri, name).AbsoluteUri, NoCache, 30).ConfigureAwait(false); }
            catch (HttpRequestException e) when (!required && e.StatusCode == HttpStatusCode.NotFound)
            {
                return [];
            }
        }

        var path = Path.Combine(_location, name);
        // For a folder location, a missing required file lets the read's file-not-found exception
        // through.
        if (!required && !File.Exists(path)) return [];
        return await File.ReadAllBytesAsync(path).ConfigureAwait(false);
    }

    // The feed and its signature are published together, so they must not be
    // served from a half-updated cache.
    private static readonly Dictionary<string, string> NoCache = new() { ["Cache-Control"] = "no-cache" };
}

// The update feed refused the signature check. Thrown to the updater, which
// counts it as a failed check, not as "no update".
internal sealed class UpdateFeedRefusedException(FeedVerificationException inner) : Exception(inner.Message, inner)
{
    /// <summary>
    /// Gives the refusal reason of the wrapped verification error.
    /// </summary>
    public FeedRefusal Reason => inner.Reason;
}
