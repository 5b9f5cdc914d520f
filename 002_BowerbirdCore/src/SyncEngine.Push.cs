/*
 * The sending half of the sync engine: a push pass sends the store's pending operations in opSeq
 * order, and the file loop uploads a file's sealed chunks before committing its item. Downloads of
 * files read the chunks back, check the content hash and hand the file to the store. Errors that
 * concern the whole pass (credentials, rate limits, the network) end it; an item that keeps
 * failing on its own is given up after MaxConsecutiveItemFailures passes.
 */
using System.Security.Cryptography;

namespace Bowerbird.Core;

public sealed partial class SyncEngine
{
    /// <summary>Consecutive failed passes per item id; cleared when the item goes through. Only
    /// push passes touch it, and they run one at a time under _opLock.</summary>
    readonly Dictionary<string, int> _itemFailures = [];

    /// <summary>
    /// Batched deletes first, then every pending operation oldest first (file creates belong to
    /// the file loop), then a pending clear once the pins it must spare are on the server.
    /// </summary>
    async Task<PushOutcome> PushAsync(GroupCredentials credentials, Sealer sealer)
    {
        var outcome = new PushOutcome();
        try { await PushBatchDeletesAsync(credentials).ConfigureAwait(false); }
        catch (ApiException e) when (e.IsTransient || e.Kind == ApiErrorKind.NotFound)
        {
            // The deletes then go out one by one below.
            CoreLog.Info($"batched deletes deferred: {e.Message}");
        }
        var retiredGroupPending = RetiredCode() is not null;
        foreach (var operation in Store.PendingOperations())
        {
            if (operation.Action == PendingAction.Create && operation.Kind == ItemKind.File) continue;
            try
            {
                await PushOperationAsync(operation, credentials, sealer, retiredGroupPending).ConfigureAwait(false);
                _itemFailures.Remove(operation.Id);
            }
            catch (ApiException e) when (e.Kind is ApiErrorKind.Quota or ApiErrorKind.FileTooLargeForPlan)
            {
                // The item waits for room; the pass goes on with the rest.
                outcome.QuotaError ??= e;
            }
            catch (Exception e) when (!IsPassFailure(e))
            {
                var failures = _itemFailures[operation.Id] = _itemFailures.GetValueOrDefault(operation.Id) + 1;
                CoreLog.Error($"{operation.Action} of {operation.Id} failed ({failures}): {e.Message}");
                if (failures >= MaxConsecutiveItemFailures)
                {
                    Store.AbandonOperation(operation);
                    _itemFailures.Remove(operation.Id);
                }
                else if (e is ApiException api) outcome.DeferredError = api;
            }
        }
        await PushPendingClearAsync(credentials, outcome).ConfigureAwait(false);
        return outcome;
    }

    /// <summary>Failures that say nothing about one item: they end the pass instead.</summary>
    static bool IsPassFailure(Exception e) => e is OperationCanceledException
        || e is ApiException { IsTransient: true } or ApiException { Kind: ApiErrorKind.Unauthorized or ApiErrorKind.DeviceRemoved };

    async Task PushOperationAsync(PendingOperation operation, GroupCredentials credentials, Sealer sealer, bool retiredGroupPending)
    {
        switch (operation.Action)
        {
            case PendingAction.Create:
                await PushCreateAsync(operation, credentials, sealer, retiredGroupPending).ConfigureAwait(false);
                break;
            case PendingAction.Patch:
                // A patch the server can't place was requeued as a create: send it whole now.
                if (await PushPatchAsync(operation, credentials).ConfigureAwait(false)
                    && Store.PendingOperations().FirstOrDefault(o => o.Id == operation.Id && o.Action == PendingAction.Create) is { } create
                    && create.Kind != ItemKind.File)
                    await PushCreateAsync(create, credentials, sealer, retiredGroupPending).ConfigureAwait(false);
                break;
            default:
                // Sent even for a row the server never acknowledged: its create may have landed
                // unseen, and the server answers an unknown id with a tombstone.
                try { await _api.DeleteItemAsync(credentials, operation.Id).ConfigureAwait(false); }
                catch (ApiException e) when (e.Kind is ApiErrorKind.NotFound or ApiErrorKind.Gone) { }
                Store.RemoveDeleted([operation.Id]);
                break;
        }
    }

    /// <summary>Seals and sends the chunks the server lacks, then commits the item.</summary>
    async Task<UploadOutcome> UploadFileAsync(string id, SyncCode code, CancellationToken ct)
    {
        if (Store.Item(id)?.File is not { } file || Store.MetaJson(id) is not { } meta) return UploadOutcome.Skipped;
        // Without its bytes the file can't be sent: it stays on this device only.
        if (Store.LocalFilePath(id) is not { } path)
        {
            Store.MarkLocalOnly(id);
            return UploadOutcome.Skipped;
        }
        var credentials = Credentials(code);
        var sealer = new Sealer(code);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        RegisterCancel(id, cts);
        try
        {
            Report(new TransferProgress(id, TransferDirection.Upload, TransferPhase.Waiting, 0, file.Bytes), force: true);
            var present = (await _api.ChunksPresentAsync(credentials, id, cts.Token).ConfigureAwait(false)).ToHashSet();
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, useAsync: true);
            var buffer = new byte[file.ChunkSize];
            long done = 0;
            for (var index = 0; index < file.Chunks; index++)
            {
                var length = (int)Math.Clamp(file.Bytes - (long)index * file.ChunkSize, 0, file.ChunkSize);
                if (!present.Contains(index))
                {
                    stream.Position = (long)index * file.ChunkSize;
                    await stream.ReadExactlyAsync(buffer.AsMemory(0, length), cts.Token).ConfigureAwait(false);
                    var sealedChunk = sealer.SealChunk(buffer.AsSpan(0, length), id, index, file.Chunks);
                    await _api.PutChunkAsync(credentials, id, index, sealedChunk, ct: cts.Token).ConfigureAwait(false);
                }
                done += length;
                Report(new TransferProgress(id, TransferDirection.Upload, TransferPhase.Transferring, done, file.Bytes));
            }
            return await CommitFileAsync(id, code, meta, file.Chunks, credentials, sealer, cts.Token).ConfigureAwait(false) switch
            {
                CommitResult.Committed => UploadOutcome.Done,
                // The missing chunks are found and sent on the next pass.
                CommitResult.ChunksMissing => UploadOutcome.Waiting,
                _ => UploadOutcome.Skipped,
            };
        }
        // Stopped by CancelTransfer (the item was deleted): nothing more to send for it.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return UploadOutcome.Skipped; }
        catch (ApiException e) when (e.Kind == ApiErrorKind.Unauthorized) { return UploadOutcome.Unauthorized; }
        catch (IOException e)
        {
            // The local copy is gone or shorter than recorded.
            CoreLog.Error($"file {id} unreadable, it stays on this device: {e.Message}");
            Store.MarkLocalOnly(id);
            return UploadOutcome.Skipped;
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.DeviceRemoved)
        {
            HandleDeviceRemoved(e.Erase);
            return UploadOutcome.Waiting;
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.Gone)
        {
            Store.RemoveItem(id);
            return UploadOutcome.Skipped;
        }
        catch (ApiException e) when (e.Kind is ApiErrorKind.TooLarge or ApiErrorKind.FileTooLargeForPlan)
        {
            CoreLog.Info($"file {id} stays on this device: {e.Message}");
            Store.MarkLocalOnly(id);
            return UploadOutcome.Skipped;
        }
        catch (ApiException e)
        {
            CoreLog.Info($"file {id} not sent yet: {e.Message}");
            return UploadOutcome.Waiting;
        }
        finally
        {
            UnregisterCancel(id, cts);
            EndTransfer(id);
        }
    }

    /// <summary>Reads every chunk into the part file, checks the content hash and stores the file.</summary>
    async Task<string> FetchFileAsync(string id, GroupCredentials credentials, Sealer sealer, CancellationToken ct)
    {
        var item = Store.Item(id);
        if (item is null || item.IsDeleted) throw new SyncEngineException(SyncEngineError.FileUnavailable);
        if (item.Kind != ItemKind.File || item.File is not { } file) throw new SyncEngineException(SyncEngineError.NotAFile);
        var part = Store.DownloadPartPath(id);
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        try
        {
            string hash;
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1, useAsync: true))
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long done = 0;
                Report(new TransferProgress(id, TransferDirection.Download, TransferPhase.Transferring, 0, file.Bytes), force: true);
                for (var index = 0; index < file.Chunks; index++)
                {
                    var before = done;
                    var sealedChunk = await _api.GetChunkAsync(credentials, id, index,
                        received => Report(new TransferProgress(id, TransferDirection.Download, TransferPhase.Transferring,
                            before + received, file.Bytes)), ct).ConfigureAwait(false);
                    byte[] plain;
                    try { plain = sealer.OpenChunk(sealedChunk, id, index, file.Chunks); }
                    catch (SealerException) { throw new SyncEngineException(SyncEngineError.IntegrityCheckFailed); }
                    sha.AppendData(plain);
                    await output.WriteAsync(plain, ct).ConfigureAwait(false);
                    done += plain.Length;
                    Report(new TransferProgress(id, TransferDirection.Download, TransferPhase.Transferring, done, file.Bytes));
                }
                hash = Convert.ToHexStringLower(sha.GetHashAndReset());
            }
            if (hash != item.Hash) throw new SyncEngineException(SyncEngineError.IntegrityCheckFailed);
            return Store.SaveDownloadedFile(id, part);
        }
        catch (Exception e)
        {
            if (File.Exists(part)) File.Delete(part);
            if (e is ApiException { Kind: ApiErrorKind.NotFound or ApiErrorKind.Gone } or ItemNotFoundException)
                throw new SyncEngineException(SyncEngineError.FileUnavailable);
            throw;
        }
    }
}
