/*
 * Holds small records for queued edits, download candidates and apply results, plus two error
 * types and two interchangeable holders of a current and a retired sync code. The in-memory holder
 * guards both slots with one lock, so every read and write is serialised. The file holder keeps
 * each slot in its own file under one directory, and passes the bytes through the protector on the
 * way in and on the way out. Only loading can fail on content: decryption failures and unparseable
 * text both surface as CodeStorageException, while a missing file just means no code.
 */
namespace Bowerbird.Core
{
    public sealed record PendingOperation(
        string Id,
        PendingAction Action,
        bool? PatchPinned,
        bool PatchTouch,
        long OpSeq,
        long? Seq,
        ItemKind Kind,
        bool Pinned,
        bool HasBlob,
        long SortAtMs = 0);

    public sealed record FileDownloadCandidate(string Id, long Bytes);

    /// <summary>Account for one apply: how many rows were inserted, updated or removed locally,
    /// and how many were skipped.</summary>
    public sealed record ApplySummary(int Inserted = 0, int Updated = 0, int Removed = 0, int Skipped = 0)
    {
        /// <summary>
        /// Skipped rows never count as a change: Inserted 0, Updated 0, Removed 0, Skipped 5 gives
        /// false, while Removed 1 alone gives true.
        /// </summary>
        public bool Changed => Inserted + Updated + Removed > 0;
    }

    public sealed class ItemNotFoundException(string id) : Exception($"No item with id {id} exists locally.")
    {
        /// <summary>
        /// Carries the same id that the message embeds.
        /// </summary>
        public string Id { get; } = id;
    }

    public sealed class CodeStorageException(string message, Exception? inner = null) : Exception(message, inner);

    /// <summary>For tests and platforms without a protected store; loses the code when the app quits.</summary>
    public sealed class InMemoryCodeStorage(SyncCode? code = null) : ISyncCodeStorage
    {
        /// <summary>
        /// One lock covers both slots, so a save to one slot waits for any read of the other.
        /// </summary>
        private readonly object _lock = new();
        private SyncCode? _code = code;
        /// <summary>
        /// Starts empty even when a current code is passed to the constructor.
        /// </summary>
        private SyncCode? _retired;

        public SyncCode? LoadCode() { lock (_lock) return _code; }
        public void SaveCode(SyncCode code) { lock (_lock) _code = code; }
        public void DeleteCode() { lock (_lock) _code = null; }
        public SyncCode? LoadRetiredCode() { lock (_lock) return _retired; }
        public void SaveRetiredCode(SyncCode code) { lock (_lock) _retired = code; }
        public void DeleteRetiredCode() { lock (_lock) _retired = null; }
    }

    /// <summary>Encrypts the code file with the platform <see cref="IDataProtector"/>.</summary>
    public sealed class ProtectedFileCodeStorage : ISyncCodeStorage
    {
        private readonly IDataProtector _protector;

        public ProtectedFileCodeStorage(string directory, IDataProtector protector)
        {
            _protector = protector;
            // Both paths are fixed names inside the given directory, and that directory is only
            // created on the first save.
            CodePath = Path.Combine(directory, "sync-code.bin");
            RetiredCodePath = Path.Combine(directory, "retired-sync-code.bin");
        }

        public string CodePath { get; }
        public string RetiredCodePath { get; }

        public SyncCode? LoadCode() => Load(CodePath);
        public void SaveCode(SyncCode code) => Save(CodePath, code);
        public void DeleteCode() => Delete(CodePath);
        public SyncCode? LoadRetiredCode() => Load(RetiredCodePath);
        public void SaveRetiredCode(SyncCode code) => Save(RetiredCodePath, code);
        public void DeleteRetiredCode() => Delete(RetiredCodePath);

        private SyncCode? Load(string path)
        {
            // No file means nothing was saved, so this returns null rather than an error.
            if (!File.Exists(path)) return null;
            byte[] plain;
            // I/O and permission errors pass through unchanged; any other failure from reading or
            // unprotecting is wrapped as a decryption failure.
            try { plain = _protector.Unprotect(File.ReadAllBytes(path)); }
            catch (Exception error) when (error is not IOException and not UnauthorizedAccessException)
            {
                throw new CodeStorageException("The saved sync code can't be decrypted.", error);
            }
            // The bytes are read back as UTF-8 to match Save, and a null parse result becomes a
            // damaged-code error, so null from Load only ever means there was no file.
            return SyncCode.TryParse(System.Text.Encoding.UTF8.GetString(plain))
                ?? throw new CodeStorageException("The saved sync code is damaged.");
        }

        private void Save(string path, SyncCode code)
        {
            // Creates the file's directory first; this does nothing if the directory already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Stores the protected bytes of the Formatted text, which Load parses back.
            LocalStore.WriteFileAtomically(path, _protector.Protect(System.Text.Encoding.UTF8.GetBytes(code.Formatted)));
        }

        private static void Delete(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
