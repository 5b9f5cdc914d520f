/*
 * Keeps the clipboard history in a SQLite database, with full images in one folder and files in
 * per-item folders, and tracks each row's sync state. This lets local edits be queued as pending
 * operations and server records be applied back onto the rows. Every write goes through Write,
 * which holds one lock and one transaction on the read-write connection and raises Committed after
 * the commit. Reads go through Read on a separate read-only connection, so they see the last
 * committed state even while a write is open. Most mutators delete image files and file folders
 * only after the transaction that dropped their rows returns, then call PostChange so listeners
 * reload. Counters such as lastSeq, the pending clear marker and group settings are kept as text
 * in the setting table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bowerbird.Core;

/// <summary>
/// Each instance owns two unpooled connections to one database file. After Dispose, both Read and
/// Write throw ObjectDisposedException, so callers must not use a store after disposing it.
/// </summary>
public sealed class LocalStore : IDisposable
{
    /// <summary>
    /// Stored as a full path by the constructor, so relative inputs are fixed to the working
    /// directory at construction time.
    /// </summary>
    public string DatabasePath { get; }
    public string ImagesDirectory { get; }
    /// <summary>
    /// Each file item gets a subfolder named by its id under this folder. Rows record it in
    /// fileLocal as "id/name" with a forward slash, which LocalPathOf turns into a platform path.
    /// </summary>
    public string FilesDirectory { get; }
    /// <summary>
    /// Returned by DeviceName whenever no deviceName setting is stored, including after
    /// SetDeviceName is given a blank name.
    /// </summary>
    public string DefaultDeviceName { get; }
    /// <summary>
    /// Written into the platform column of rows captured here. Rows read from server metadata keep
    /// the platform their metadata carries.
    /// </summary>
    public string Platform { get; }

    /// <summary>
    /// Raised by PostChange on the calling thread after the write has returned, never from inside a
    /// transaction. Some mutators raise it only when their write changed something.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Internal: fires after each write transaction commits. The
    /// announcement has to wait that far — a peer that reads the server
    /// between the request and the commit would see nothing and lose
    /// the pass silently.
    /// </summary>
    internal event Action? Committed;

    /// <summary>
    /// Every write uses this connection; _db.Transaction is set only while Write runs a body, so
    /// statements issued through _db enlist in that transaction.
    /// </summary>
    private readonly Microsoft.Data.Sqlite.SqliteConnection _connection;
    private readonly Db _db;
    /// <summary>
    /// Opened read-only after the schema migration, so readers never create the file and always see
    /// the migrated tables.
    /// </summary>
    private readonly Microsoft.Data.Sqlite.SqliteConnection _readConnection;
    private readonly Db _readDb;
    /// <summary>
    /// _lock serializes all writes and Dispose; _readLock serializes reads. Dispose takes _lock and
    /// then _readLock, so closing waits for any running write and read.
    /// </summary>
    private readonly object _lock = new();
    private readonly object _readLock = new();
    /// <summary>
    /// Set under _lock and checked by both Read and Write before touching their connection.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// CodeExpiry adds this 180,000 ms to the item's sortAt, so a code sorted at 1,000,000 ms
    /// leaves history at 1,180,000 ms.
    /// </summary>
    public const long CodeLifetimeMs = 3 * 60 * 1000; // 3-min code window

    /// <summary>
    /// Holds newline-separated app ids that have already been asked about once.
    /// </summary>
    private const string LooksSentKey = "looksSent";
    /// <summary>
    /// Search keys longer than 4096 characters get tail = 1 in item_search, and searches of three
    /// or more characters also scan those rows with instr.
    /// </summary>
    internal const int IndexedSearchLength = 4096;
    /// <summary>
    /// "importing:" is ten characters long, so the SQL checks written as substr(hash, 1, 10)
    /// compare exactly this prefix. A file row whose hash starts with it is still streaming in.
    /// </summary>
    internal const string ImportingPrefix = "importing:";
    /// <summary>
    /// Name of the partial download inside an item's own folder; SaveDownloadedFile moves it to the
    /// real file name.
    /// </summary>
    private const string DownloadPartName = ".download";
    /// <summary>
    /// The group keys hold values tagged with a group id, so a value stored for another group reads
    /// back as absent or as the default.
    /// </summary>
    internal const string GroupSettingsKey = "groupSettings";
    internal const string PendingRetentionKey = "pendingRetention";
    internal const string GroupPlanKey = "groupPlan";
    internal const string GroupLimitsKey = "groupLimits";
    /// <summary>
    /// The value is created once by DeviceId and removed by ResetDeviceId.
    /// </summary>
    private const string DeviceIdKey = "deviceId";

    /// <summary>
    /// Removes every unpinned, not yet deleted item in one transaction and returns how many rows it
    /// touched. Rows the server never saw (pendingCreate, localOnly) are deleted outright. Synced
    /// rows whose seq is covered by lastSeq are also deleted outright and are left to the clear
    /// marker written below. Every other row becomes a tombstone with a consecutive opSeq, oldest
    /// first, so the deletes are sent in that order. Image files and file folders go only after the
    /// commit.
    /// </summary>
    public int ClearHistory()
    {
        (int removed, List<string> imageFiles, List<string> fileDirs) = Write(db =>
        {
            // A missing or unparsable lastSeq reads as 0. In that case no synced row counts as
            // covered and no clear marker is written.
            long confirmed = ParseLong(GetSetting(db, Key.LastSeq)) ?? 0;
            List<Row> rows = db.Rows(
                "SELECT id, state, seq, imageFile FROM item WHERE pinned = 0 AND state != 'pendingDelete'\nORDER BY sortAt ASC, id ASC");
            // Gathered before the loop because deleting or tombstoning a row clears the fileLocal
            // that names its folder.
            List<string> fileDirs = FileDirs(db, "pinned = 0 AND state != 'pendingDelete'");
            List<string> imageFiles = new();
            // Starts one above the current highest opSeq and is raised once per tombstone. For
            // example, with a maximum of 7, three tombstones get 8, 9 and 10.
            long opSeq = NextOpSeq(db);
            foreach (Row row in rows)
            {
                string id = row.Str("id")!;
                string? file = row.StrN("imageFile");
                if (file != null) imageFiles.Add(file);
                SyncState state = SyncStateText.Parse(row.StrN("state"));
                // With lastSeq 40, a synced row with seq 35 is deleted here, while one with seq 41
                // or no seq is tombstoned. pendingPatch rows are always tombstoned.
                bool alreadyDeleted = state == SyncState.Synced
                    && (row.LongN("seq") is { } s && s <= confirmed);
                if (state == SyncState.PendingCreate || state == SyncState.LocalOnly || alreadyDeleted)
                {
                    db.Execute("DELETE FROM item WHERE id = ?", id);
                }
                else
                {
                    TombstoneRow(db, id, opSeq);
                    opSeq++;
                }
            }
            if (confirmed > 0)
            {
                // Math.Max keeps the marker from moving backwards. For example, an existing marker
                // of 50 with a confirmed value of 40 stays 50.
                long existing = ParseLong(GetSetting(db, Key.PendingClear)) ?? 0;
                SetSetting(
                    db,
                    Key.PendingClear,
                    Math.Max(existing, confirmed).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // The count includes both the rows deleted outright and the rows that became
            // tombstones.
            return (rows.Count, imageFiles, fileDirs);
        });
        RemoveImageFiles(imageFiles);
        RemoveFileDirs(fileDirs);
        PostChange();
        return removed;
    }

    /// <summary>Internal: cleared up to this. Advanced only after the server confirms.</summary>
    internal long? PendingClearUpToSeq => ParseLong(GetString(Key.PendingClear));

    /// <summary>Internal: forget the pending clear, but only if it's still the one we cleared.</summary>
    internal void FinishPendingClear(long upToSeq) => Write(db =>
    {
        // Compared inside the write so that a clear recorded meanwhile with a higher seq survives.
        // For example, finishing 40 while the marker has become 55 leaves 55 in place.
        if (ParseLong(GetSetting(db, Key.PendingClear)) == upToSeq)
            SetSetting(db, Key.PendingClear, null);
    });

    /// <summary>
    /// Only pinning counts: a pendingPatch row whose pendingPinned is 0 (an unsent unpin) does not
    /// make this true.
    /// </summary>
    internal bool HasUnsentPins() => Read(db =>
        db.ScalarLong("SELECT EXISTS(SELECT 1 FROM item WHERE state = 'pendingPatch' AND pendingPinned = 1)") == 1);

    /// <summary>
    /// Forgets the seq of every synced and pendingPatch row, resets lastSeq to 0, sets the recovery
    /// marker and drops any pending clear, all in one transaction. Synced rows that the next pull
    /// reaches get a seq again through Apply. Rows still without one afterwards are what
    /// FinishAheadRecovery requeues.
    /// </summary>
    internal void BeginAheadRecovery()
    {
        Write(db =>
        {
            db.Execute("UPDATE item SET seq = NULL WHERE state IN ('synced', 'pendingPatch')");
            SetSetting(db, Key.LastSeq, "0");
            SetSetting(db, Key.AheadRecovery, "1");
            SetSetting(db, Key.PendingClear, null);
        });
        PostChange();
    }

    /// <summary>
    /// Only the presence of the marker matters; its stored value is never read.
    /// </summary>
    internal bool IsAheadRecoveryPending => GetString(Key.AheadRecovery) is not null;

    /// <summary>
    /// Handles every synced or pendingPatch row still lacking a seq. First, file rows with no local
    /// copy are deleted. Next, unpinned rows sorted before the retention cutoff are left as they
    /// are. Image rows whose file is missing become localOnly. All other rows become pendingCreate
    /// with consecutive opSeqs, oldest first. The method then clears the marker and returns how
    /// many rows it requeued.
    /// </summary>
    internal int FinishAheadRecovery(long? nowMs = null, KeepHistory keep = KeepHistory.Auto)
    {
        // The cutoff is the current time minus the keep period. An unpinned row whose sortAt is
        // earlier than the cutoff is skipped by the loop below.
        long cutoff = (nowMs ?? NowMs()) - KeepHistoryValues.PeriodMs(keep);
        var (requeued, fileDirs) = Write(db =>
        {
            // Runs before the select, so the file rows it deletes never reach the loop. The
            // folders it returns are removed after the commit.
            List<string> fileDirs = DropFilesWithoutLocalCopy(
                db, "state IN ('synced', 'pendingPatch') AND seq IS NULL");
            List<Row> rows = db.Rows(
                "SELECT id, kind, imageFile, pinned, sortAt FROM item\n"
                + "WHERE state IN ('synced', 'pendingPatch') AND seq IS NULL\nORDER BY sortAt ASC, id ASC");
            long opSeq = NextOpSeq(db);
            int requeued = 0;
            foreach (Row row in rows)
            {
                string id = row.Str("id")!;
                if (!row.Bool("pinned") && row.Long("sortAt") < cutoff) continue;
                if (row.StrN("kind") == "image")
                {
                    string? file = row.StrN("imageFile");
                    // A pendingCreate image needs its bytes on disk to be uploaded. Without the
                    // file, the row stays visible as localOnly and is never sent.
                    if (file is null || !System.IO.File.Exists(
                        System.IO.Path.Combine(ImagesDirectory, file)))
                    {
                        db.Execute(
                            "UPDATE item SET state = 'localOnly', pendingPinned = NULL, pendingTouch = 0 WHERE id = ?",
                            id);
                        continue;
                    }
                }
                // The patch flags are reset because PendingOperations reports pinned and sortAt
                // directly for a create and reads the flags only for patches.
                db.Execute(
                    "UPDATE item SET state = 'pendingCreate', pendingPinned = NULL, pendingTouch = 0, opSeq = ? WHERE id = ?",
                    opSeq, id);
                opSeq++;
                requeued++;
            }
            SetSetting(db, Key.AheadRecovery, null);
            return (requeued, fileDirs);
        });
        RemoveFileDirs(fileDirs);
        PostChange();
        return requeued;
    }

    /// <summary>
    /// Resolves and creates the three folders, opens the read-write connection in WAL mode, and
    /// migrates the schema in one transaction. Only then does it open the read-only connection,
    /// which cannot create the database file itself. Finally it sweeps orphan images and
    /// interrupted imports, ignoring IO and permission errors so a locked file does not stop the
    /// store from opening.
    /// </summary>
    public LocalStore(
        string databasePath,
        string imagesDirectory,
        string defaultDeviceName,
        string platform = "windows",
        string? filesDirectory = null)
    {
        DatabasePath = System.IO.Path.GetFullPath(databasePath);
        ImagesDirectory = System.IO.Path.GetFullPath(imagesDirectory);
        // Without an explicit folder, files go to a Files folder beside the images folder.
        FilesDirectory = System.IO.Path.GetFullPath(
            filesDirectory ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ImagesDirectory)!, "Files"));
        DefaultDeviceName = defaultDeviceName;
        Platform = platform;
        var dbDir = System.IO.Path.GetDirectoryName(DatabasePath);
        // GetDirectoryName returns null for a root path, and there is then nothing to create.
        if (dbDir != null) System.IO.Directory.CreateDirectory(dbDir);
        System.IO.Directory.CreateDirectory(ImagesDirectory);
        System.IO.Directory.CreateDirectory(FilesDirectory);

        _connection = new Microsoft.Data.Sqlite.SqliteConnection(
            new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
                // The generic driver POOLS connections by default, and
                // sqlite3_close is a no-op while a pooled connection lives
                // — which silently ignored the data reset and left it to
                // error on the next write. Every store must own a real one.
                Pooling = false,
                DefaultTimeout = 10,
            }.ToString());
        _connection.Open();
        _db = new Db(_connection);
        // WAL lets the read-only connection read the last committed state while a write
        // transaction is open on the other connection.
        _db.Execute("PRAGMA journal_mode = WAL");
        // A locked database makes statements wait up to 10,000 ms instead of failing at once with
        // SQLITE_BUSY.
        _db.Execute("PRAGMA busy_timeout = 10000");
        _db.Execute("PRAGMA synchronous = NORMAL");

        // Db is handed the transaction so its migration statements run inside it; either the whole
        // migration commits or none of it does.
        using (var tx = _connection.BeginTransaction())
        {
            _db.Transaction = tx;
            Schema.Migrate(_db);
            tx.Commit();
            _db.Transaction = null;
        }
        _readConnection = new Microsoft.Data.Sqlite.SqliteConnection(
            new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                Pooling = false,
                DefaultTimeout = 10,
            }.ToString());
        _readConnection.Open();
        _readDb = new Db(_readConnection);
        _readDb.Execute("PRAGMA busy_timeout = 10000");
        // Runs before any caller can write. The orphan sweep's age rule only matters for files
        // left by other processes or earlier runs.
        try { RemoveOrphanImageFiles(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        try { CleanUpFilesAtOpen(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Takes the three paths from the location and lets the main constructor resolve and create
    /// them.
    /// </summary>
    public LocalStore(StoreLocation location, string defaultDeviceName, string platform = "windows")
        : this(location.DatabasePath, location.ImagesDirectory, defaultDeviceName, platform, location.FilesDirectory)
    {
    }

    /// <summary>
    /// Idempotent: a second call returns at once. Holding _lock first means no write is
    /// mid-transaction when the connections close.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            lock (_readLock) _readConnection.Dispose();
            _connection.Dispose();
        }
    }

    // Reads run on their own read-only connection. They used to queue behind
    // an open scan's write transaction and trip SQLITE_BUSY; running them
    // here means the browse snapshot and a mid-scan preview both see the
    // pre-scan state (which is correct) instead of failing.
    internal T Read<T>(Func<Db, T> body)
    {
        // The disposed check and the body both run under _readLock, so Dispose cannot close the
        // connection while a read is running.
        lock (_readLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return body(_readDb);
        }
    }

    internal T Write<T>(Func<Db, T> body)
    {
        // Not one statement: the classification read and the write inside it
        // must see the same state, or a concurrent change slips between them.
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // If the body throws, Commit is never reached; disposing the transaction then rolls it
            // back and the exception propagates without Committed being raised.
            using var tx = _connection.BeginTransaction();
            _db.Transaction = tx;
            T result;
            try
            {
                result = body(_db);
                tx.Commit();
            }
            finally
            {
                // Cleared in finally so later statements on _db never point at a finished
                // transaction.
                _db.Transaction = null;
            }
            // Raised still inside _lock, after the commit, so handlers run before any other write
            // can start.
            Committed?.Invoke();
            return result;
        }
    }

    internal void Write(Action<Db> body)
    {
        // Adapts an action to the generic Write; the returned true is discarded.
        Write(db =>
        {
            body(db);
            return true;
        });
    }

    /// <summary>
    /// Sends the store itself as sender with empty event arguments.
    /// </summary>
    internal void PostChange() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Milliseconds since the Unix epoch, in UTC. All sortAt, copiedAt and retry times use this
    /// clock.
    /// </summary>
    internal static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // MARK: - Settings

    public string? GetString(string key) => Read(db => GetSetting(db, key));

    /// <summary>
    /// Always raises Changed, even when the stored value is the same as before.
    /// </summary>
    public void SetString(string key, string? value)
    {
        Write(db => SetSetting(db, key, value));
        PostChange();
    }

    internal static string? GetSetting(Db db, string key) =>
        db.ScalarString("SELECT value FROM setting WHERE key = ?", key);

    /// <summary>
    /// A null value deletes the row, so "absent" and "null" read back the same. Any other value is
    /// inserted or overwritten in place.
    /// </summary>
    internal static void SetSetting(Db db, string key, string? value)
    {
        if (value is null) db.Execute("DELETE FROM setting WHERE key = ?", key);
        else db.Execute(
            "INSERT INTO setting(key, value) VALUES(?, ?) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            key, value);
    }

    /// <summary>
    /// Parses with the invariant culture and integer style, which allows a sign and surrounding
    /// white space. For example, "42" gives 42, while null or "4x" gives null.
    /// </summary>
    internal static long? ParseLong(string? text) =>
        long.TryParse(text, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long v) ? v : null;

    /// <summary>
    /// Setting names shared by this class and its callers. Those under the comment inside are
    /// markers kept only on this machine.
    /// </summary>
    internal static class Key
    {
        public const string LastSeq = "lastSeq";
        public const string DeviceName = "deviceName";
        public const string CapturePaused = "capturePaused";
        public const string SkipSecrets = "capture.skipSecrets";
        public const string CleanLinks = "capture.cleanLinks";
        public const string Look = "ui.look";
        public const string RemoveCodes = "capture.removeCodes";
        public const string StartAtNewest = "history.startAtNewest";
        // Desktop markers the server actions don't know about — this
        // machine's leave decision, an interrupted clear, and the ahead
        // recovery in progress.
        public const string PendingGroupDeletion = "pendingGroupDeletion";
        public const string PendingClear = "pendingClearUpToSeq";
        public const string AheadRecovery = "aheadRecovery";

    }

    /// <summary>
    /// Doc is the preferences JSON as text, Rev is "groupId:rev", Dirty is a counter raised by each
    /// local edit, and ServerRev is a number.
    /// </summary>
    internal static class PrefsKey
    {
        public const string Doc = "prefs.doc";
        public const string Rev = "prefs.rev";
        public const string Dirty = "prefs.dirty";
        public const string ServerRev = "prefs.serverRev";
    }

    /// <summary>
    /// Reads 0 when never set, which every caller treats as "nothing confirmed yet".
    /// </summary>
    public long LastSeq => ParseLong(GetString(Key.LastSeq)) ?? 0;

    /// <summary>
    /// Goes through SetString, so it also raises Changed.
    /// </summary>
    public void SetLastSeq(long seq) => SetString(Key.LastSeq, seq.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public string DeviceName => GetString(Key.DeviceName) ?? DefaultDeviceName;

    /// <summary>
    /// A name that is blank after trimming removes the setting, so DeviceName falls back to
    /// DefaultDeviceName.
    /// </summary>
    public void SetDeviceName(string name)
    {
        var trimmed = name.Trim();
        SetString(Key.DeviceName, trimmed.Length == 0 ? null : trimmed);
    }

    /// <summary>
    /// Paused only when the stored value is exactly "1"; SetCapturePaused(false) removes the
    /// setting.
    /// </summary>
    public bool IsCapturePaused => GetString(Key.CapturePaused) == "1";

    public void SetCapturePaused(bool paused) => SetString(Key.CapturePaused, paused ? "1" : null);

    // Default on.
    public bool SkipsSecrets => GetString(Key.SkipSecrets) != "0";

    /// <summary>
    /// On-by-default settings store "0" for off and remove the row for on, so any value other than
    /// "0" reads as on.
    /// </summary>
    public void SetSkipsSecrets(bool on) => SetString(Key.SkipSecrets, on ? null : "0");

    // Default on.
    public bool CleansLinks => GetString(Key.CleanLinks) != "0";

    public void SetCleansLinks(bool on) => SetString(Key.CleanLinks, on ? null : "0");

    /// <summary>
    /// Look.FromId receives null when nothing has been stored.
    /// </summary>
    public Look Look => Look.FromId(GetString(Key.Look));

    public void SetLook(Look look) => SetString(Key.Look, look.Id);

    /// <summary>Default on: 2FA codes are cleared — from history too.</summary>
    public bool RemovesCodes => GetString(Key.RemoveCodes) != "0";

    public void SetRemovesCodes(bool on) => SetString(Key.RemoveCodes, on ? null : "0");

    /// <summary>
    /// When <paramref name="item"/> is a live 2FA code, the instant it
    /// leaves history — a three-minute window. Pinned, deleting and
    /// image items don't expire.
    /// </summary>
    public long? CodeExpiry(ClipItem item)
    {
        // Only unpinned, live text items can expire. Every other item returns null and so never
        // expires.
        if (!RemovesCodes || item.Kind != ItemKind.Text || item.Pinned
            || item.SyncState == SyncState.PendingDelete || item.Text is null)
        {
            return null;
        }
        // The window restarts whenever the item's sortAt moves. For example, touching a code at T
        // + 60 s pushes its expiry to T + 240 s.
        return OneTimeCode.Find(item.Text) is null ? null : item.SortAtMs + CodeLifetimeMs;
    }

    /// <summary>Deletes codes whose window has passed.</summary>
    public int RemoveExpiredCodes(long? nowMs = null)
    {
        // With the setting off, nothing is examined and 0 is returned.
        if (!RemovesCodes) return 0;
        long now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Uses the default query with a limit of 200, so only the newest 200 visible items are
        // checked on each call.
        var window = new ItemQuery { Limit = 200 };
        int removed = 0;
        foreach (ClipItem item in Items(window))
        {
            // Items sorted more than 24 hours before now are passed over without calling
            // CodeExpiry.
            if (now - item.SortAtMs >= 24L * 60 * 60 * 1000) continue;
            long? expiry = CodeExpiry(item);
            // For example, an item sorted at now − 200,000 ms has expiry now − 20,000 ms, which is
            // at or before now, so it is deleted. Each Delete is its own transaction.
            if (expiry is { } e && e <= now) { Delete(item.Id); removed++; }
        }
        return removed;
    }

    /// <summary>Applies the link-cleaning setting to text about to be stored.</summary>
    public string CaptureText(string text) => CleansLinks ? LinkCleaner.Clean(text) ?? text : text;

    /// <summary>
    /// Default on, like the other settings that store "0" for off.
    /// </summary>
    public bool StartsAtNewest => GetString(Key.StartAtNewest) != "0";

    public void SetStartsAtNewest(bool on) => SetString(Key.StartAtNewest, on ? null : "0");

    // MARK: - Capture

    /// <summary>
    /// Records a freshly copied item as waiting to be sent, or moves an
    /// existing copy of the same content to the top.
    /// </summary>
    public CaptureResult Capture(
        CaptureContent content,
        string? app = null,
        string? appId = null,
        long? nowMs = null,
        AppBadge? badge = null,
        IReadOnlyDictionary<string, AppBadge>? otherBadges = null)
    {
        // Image bytes reach disk before the transaction opens. Inside the transaction, a visible
        // row with the same hash and kind is touched instead of inserting a new one. Otherwise a
        // new pendingCreate row is inserted. The second value returned from the transaction says
        // whether a row now references the new image file.
        long now = nowMs ?? NowMs();
        string device = DeviceName;
        // The same lower-case GUID is the row id and the stem of the image file name.
        string newId = Guid.NewGuid().ToString("D").ToLowerInvariant();
        string? newFile = null;
        if (content.ImageData is { } data && content.ImageFormat is { } format)
        {
            newFile = newId + "." + format.FileExtension();
            // Written to a temporary name and then moved into place, so a reader never opens a
            // half-written image.
            WriteFileAtomically(System.IO.Path.Combine(ImagesDirectory, newFile), data);
        }

        CaptureResult result;
        bool adoptedImage;
        // Any failure, including one that rolls the transaction back, deletes the file just
        // written and rethrows.
        try
        {
            (result, adoptedImage) = Write(db =>
        {
            // Picks the newest visible row with the same hash and kind. Tombstones are excluded
            // here, and their hash is "deleted:" plus the id anyway.
            Row? duplicate = db.Row(
                "SELECT id, state, imageFile FROM item\n"
                + "WHERE hash = ? AND kind = ? AND state != 'pendingDelete'\n"
                + "ORDER BY sortAt DESC, id DESC LIMIT 1",
                content.Hash, content.Kind.RawValue());
            if (duplicate is not null)
            {
                string id = duplicate.Str("id")!;
                // Moves the duplicate to the top and queues whatever touch its sync state calls
                // for.
                TouchRow(db, id, SyncStateText.Parse(duplicate.StrN("state")), now);
                bool adopted = false;
                // A duplicate with no image file of its own, such as a synced row whose image has
                // not been downloaded yet, takes the newly written file instead.
                if (duplicate.StrN("imageFile") is null && newFile is not null)
                {
                    db.Execute("UPDATE item SET imageFile = ? WHERE id = ?", newFile, id);
                    adopted = true;
                }
                // false marks the result as not new: an existing item was moved rather than
                // inserted.
                return (new CaptureResult(FetchItem(db, id)!, false), adopted);
            }

            // Missing image width, height or size are stored as 0. The thumbnail goes into the
            // metadata as base64 and also into its own column through InsertRow.
            ItemMeta meta = content.Kind == ItemKind.Image
                ? ItemMeta.ForImage(
                    new ImageInfo(content.ImageFormat.GetValueOrDefault(), content.ImageWidth ?? 0, content.ImageHeight ?? 0,
                        content.ImageData?.Length ?? 0,
                        content.Thumbnail is null ? null : Convert.ToBase64String(content.Thumbnail),
                        content.ImageText), content.Hash, device, Platform, app, appId,
                        now, badge, otherBadges)
                : ItemMeta.ForText(content.Text ?? "", content.Hash, device, Platform, app, appId, now, badge,
                        otherBadges);
            // New captures start with no seq and no blobSize, take the next opSeq, and are not
            // marked remote.
            InsertRow(
                db, newId, meta, meta.Encode(),
                thumbnail: content.Thumbnail,
                imageFile: newFile, hasBlob: content.Kind == ItemKind.Image,
                blobSize: null, pinned: false, sortAt: now, seq: null,
                state: SyncState.PendingCreate, opSeq: NextOpSeq(db),
                isRemote: false);
            // Returning true for adoption keeps the new file, since the inserted row references
            // it.
            return (new CaptureResult(FetchItem(db, newId)!, true), true);
        });
        }
        catch
        {
            if (newFile is not null)
                RemoveImageFiles(new[] { newFile });
            throw;
        }
        // A duplicate that already had its own image leaves the new file unreferenced, so it is
        // deleted here.
        if (!adoptedImage && newFile is not null)
            RemoveImageFiles(new[] { newFile });
        PostChange();
        return result;
    }

    /// <summary>
    /// A missing row and a tombstone both raise ItemNotFoundException, and nothing is written in
    /// either case.
    /// </summary>
    public void Touch(string id, long? nowMs = null)
    {
        long now = nowMs ?? NowMs();
        Write(db =>
        {
            string? state = db.ScalarString("SELECT state FROM item WHERE id = ?", id);
            if (state is null || SyncStateText.Parse(state) == SyncState.PendingDelete)
                throw new ItemNotFoundException(id);
            TouchRow(db, id, SyncStateText.Parse(state), now);
        });
        PostChange();
    }

    /// <summary>
    /// Moves a row to the top and records the touch in a way that matches its state. A
    /// pendingDelete row matches no case, and nothing changes.
    /// </summary>
    internal static void TouchRow(Db db, string id, SyncState state, long nowMs)
    {
        switch (state)
        {
            // A confirmed row becomes pendingPatch with the touch flag set and a fresh opSeq, so
            // the touch is sent as a patch.
            case SyncState.Synced:
            case SyncState.PendingPatch:
                db.Execute(
                    "UPDATE item SET sortAt = ?, pendingTouch = 1, state = 'pendingPatch', opSeq = ? WHERE id = ?",
                    nowMs, NextOpSeq(db), id);
                break;
            // The state stays pendingCreate, but the fresh opSeq lets MarkCreated see whether this
            // touch happened after the create was sent.
            case SyncState.PendingCreate:
                db.Execute(
                    "UPDATE item SET sortAt = ?, pendingTouch = 1, opSeq = ? WHERE id = ?",
                    nowMs, NextOpSeq(db), id);
                break;
            // A localOnly row is never sent, so only its position changes.
            case SyncState.LocalOnly:
                db.Execute("UPDATE item SET sortAt = ? WHERE id = ?", nowMs, id);
                break;
        }
    }

    public void SetPinned(bool pinned, string id)
    {
        Write(db =>
        {
            string? state = db.ScalarString("SELECT state FROM item WHERE id = ?", id);
            // Parse runs before the null check, but a null state still ends in the exception
            // below.
            SyncState parsed = SyncStateText.Parse(state);
            if (state is null || parsed == SyncState.PendingDelete)
                throw new ItemNotFoundException(id);
            // Confirmed rows queue a patch with pendingPinned and a fresh opSeq. A pendingCreate
            // row only records pendingPinned, which SettleCreate later compares with what the
            // server stored. A localOnly row just changes pinned.
            switch (parsed)
            {
                case SyncState.Synced:
                case SyncState.PendingPatch:
                    db.Execute(
                        "UPDATE item SET pinned = ?, pendingPinned = ?, state = 'pendingPatch', opSeq = ? WHERE id = ?",
                        pinned, pinned, NextOpSeq(db), id);
                    break;
                case SyncState.PendingCreate:
                    db.Execute(
                        "UPDATE item SET pinned = ?, pendingPinned = ? WHERE id = ?",
                        pinned, pinned, id);
                    break;
                case SyncState.LocalOnly:
                    db.Execute("UPDATE item SET pinned = ? WHERE id = ?", pinned, id);
                    break;
            }
        });
        PostChange();
    }

    public void Delete(string id)
    {
        var (imageFiles, dirs) = Write(db =>
        {
            // A missing row or an existing tombstone returns empty lists, so the call does nothing
            // except raise Changed.
            Row? row = db.Row("SELECT state, imageFile FROM item WHERE id = ?", id);
            if (row is null) return (new List<string>(), new List<string>());
            SyncState state = SyncStateText.Parse(row.StrN("state"));
            if (state == SyncState.PendingDelete) return (new List<string>(), new List<string>());
            // Folder names are read before the row is changed, because tombstoning clears
            // fileLocal.
            List<string> dirs = FileDirs(db, "id = ?", id);

            // Only localOnly rows are deleted outright here; pendingCreate rows become tombstones
            // as well.
            if (state == SyncState.LocalOnly)
            {
                db.Execute("DELETE FROM item WHERE id = ?", id);
            }
            else
            {
                TombstoneRow(db, id, NextOpSeq(db));
            }
            // Taken from the row read before tombstoning, because TombstoneRow sets imageFile to
            // NULL.
            string? file = row.StrN("imageFile");
            return (file is null ? new List<string>() : new List<string> { file }, dirs);
        });
        RemoveImageFiles(imageFiles);
        RemoveFileDirs(dirs);
        PostChange();
    }

    /// <summary>
    /// Clears every content column and resets the pin and patch flags, giving the row the next
    /// action as a delete. Setting the hash to "deleted:" plus the id keeps the tombstone out of
    /// every duplicate lookup. The seq is kept, which is how BatchableDeletes tells whether the
    /// server already holds the row.
    /// </summary>
    internal static void TombstoneRow(Db db, string id, long opSeq)
    {
        db.Execute(
            "UPDATE item SET state = 'pendingDelete', text = NULL, thumb = NULL, meta = NULL,\n"
            + "  imageFile = NULL, app = NULL, appId = NULL, hash = ?,\n"
            + "  fileName = NULL, fileMime = NULL, fileLocal = NULL,\n"
            + "  pendingPinned = NULL, pendingTouch = 0, pinned = 0, opSeq = ?\n"
            + "WHERE id = ?",
            "deleted:" + id, opSeq, id);
        // The search entry goes too, so the tombstone is no longer found by a search.
        db.Execute("DELETE FROM item_search WHERE id = ?", id);
    }

    /// <summary>
    /// One above the highest opSeq in the table, or 1 when the table is empty; for example, a
    /// maximum of 12 gives 13. Callers use it inside Write, so no two writes can read the same
    /// maximum.
    /// </summary>
    internal static long NextOpSeq(Db db)
    {
        long max = db.ScalarLong("SELECT MAX(opSeq) FROM item") ?? 0;
        return max + 1;
    }

    /// <summary>
    /// Unsupported metadata is stored with kind Unsupported and no text, image or file columns. An
    /// empty hash becomes "unsupported:" plus the id, so such rows never merge as duplicates. The
    /// metadata is stored without its thumbnail unless the caller has already stripped it. Badges
    /// carried by the metadata are saved alongside the row.
    /// </summary>
    internal static void InsertRow(
        Db db, string id, ItemMeta meta, byte[] metaJson, byte[]? thumbnail,
        string? imageFile, bool hasBlob, long? blobSize, bool pinned, long sortAt, long? seq,
        SyncState state, long opSeq, bool isRemote, string? searchKey = null, bool metaIsStripped = false)
    {
        bool supported = meta.IsSupported;
        ItemKind kind = supported ? meta.Kind : ItemKind.Unsupported;
        string hash = meta.Hash.Length == 0 ? "unsupported:" + id : meta.Hash;
        ImageInfo? image = supported ? meta.Image : null;
        string? text = supported ? meta.Text : null;
        ItemFileInfo? file = supported ? meta.File : null;
        // The file name is sanitized before it is stored, because it later becomes a path segment
        // under the item's folder.
        string? fileName = file is null ? null : FileNames.Sanitize(file.Name);
        // The thumbnail occupies its own column, so the copy kept inside
        // the metadata JSON is never read. Strip it before storing; the card
        // falls back to the column for anything stored the old way.
        byte[] storedMeta = metaIsStripped
            ? metaJson : StoredMeta.WithoutThumb(metaJson, kind);
        // pendingPinned always starts as NULL and pendingTouch as 0, whatever the state.
        db.Execute(
            "INSERT INTO item (id, kind, text, device, platform, app, appId, copiedAt, hash,\n"
            + "  imageFormat, imageWidth, imageHeight, imageBytes, thumb, imageFile, hasBlob, blobSize,\n"
            + "  pinned, sortAt, seq, state, pendingPinned, pendingTouch, opSeq, isRemote, meta,\n"
            + "  fileName, fileMime, fileBytes, fileChunkSize, fileChunks)\n"
            + "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, NULL, 0, ?, ?, ?, ?, ?, ?, ?, ?)",
            id, kind.RawValue(), text, meta.Device, meta.Platform,
            meta.App, meta.AppId, meta.CopiedAt, hash,
            image?.Format.RawValue(), image?.Width, image?.Height, image?.Bytes,
            thumbnail, imageFile, hasBlob, blobSize,
            pinned, sortAt, seq, SyncStateText.Raw(state), opSeq, isRemote, storedMeta,
            fileName, file?.Mime, file?.Bytes, file?.ChunkSize, file?.Chunks);
        // With no key given, the search key is built from the text, else the file name, else the
        // image OCR text, together with the app and device.
        SetSearchKey(db, id, searchKey ?? SearchKey.Make(text ?? fileName ?? image?.Ocr, meta.App, meta.Device));
        // Other badges are saved first, so the item's own badge wins when it names the same app
        // id.
        foreach (var (badgeApp, otherBadge) in meta.OtherBadges)
            SaveBadge(db, badgeApp, otherBadge);
        if (meta.AppId is { } appId && meta.Badge is { } badge) SaveBadge(db, appId, badge);
    }

    /// <summary>
    /// Bundle ids that still deserve a one-time guess at their icon.
    /// Anything asked before is done: one attempt per id is all there is.
    /// </summary>
    public IReadOnlyList<string> AppIdsAwaitingLooks()
    {
        // The list of ids already sent is read in its own call, outside the query below.
        HashSet<string> sent = (GetString(LooksSentKey) ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        // Tombstones are excluded, and the result is sorted by app id before already-sent ids are
        // filtered out.
        return Read(db => db.Strings(
                "SELECT DISTINCT appId FROM item WHERE appId IS NOT NULL AND appId != '' "
                + "AND state != 'pendingDelete' ORDER BY appId"))
            .Where(id => !sent.Contains(id)).ToList();
    }

    public void MarkLooksSent(IEnumerable<string> appIds)
    {
        // Reads the current list, merges in the new ids, and writes the result back sorted.
        HashSet<string> sent = (GetString(LooksSentKey) ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        int before = sent.Count;
        sent.UnionWith(appIds);
        // Writes only when the set grew, so passing ids that were already sent raises no Changed.
        if (sent.Count != before)
            SetString(LooksSentKey, string.Join('\n', sent.Order(StringComparer.Ordinal)));
    }

    internal static void SaveBadge(Db db, string appId, AppBadge badge)
    {
        // INSERT OR REPLACE keeps one badge per app id; a later save overwrites the earlier one.
        db.Execute(
            "INSERT OR REPLACE INTO appBadge (appId, icon, color) VALUES (?, ?, ?)",
            appId, badge.Icon, badge.Color);
    }

    internal static AppBadge? ReadBadge(Db db, string appId)
    {
        Row? row = db.Rows("SELECT icon, color FROM appBadge WHERE appId = ?", appId).FirstOrDefault();
        // Null when no badge row exists for the app id.
        return row is null ? null : AppBadge.Create(row.Bytes("icon"), row.StrN("color"));
    }

    public AppBadge? BadgeFor(string appId) => Read(db => ReadBadge(db, appId));

    internal static void SetSearchKey(Db db, string id, string key)
    {
        // An upsert that sets tail to 1 when the key is longer than IndexedSearchLength; for
        // example, a 5,000-character key is marked as a tail.
        db.Execute(
            "INSERT INTO item_search (id, key, tail) VALUES (?, ?, ?)\n"
            + "ON CONFLICT(id) DO UPDATE SET key = excluded.key, tail = excluded.tail",
            id, key, key.Length > IndexedSearchLength);
    }

    /// <summary>
    /// Deletes image files that no row references. A crash between writing a
    /// file and committing its row left these behind; nothing reclaimed them.
    /// Files of a row being stored right now are excepted by age, not by
    /// reference, so run it when nothing is writing the store.
    /// </summary>
    internal int RemoveOrphanImageFiles(double minimumAgeMinutes = 10)
    {
        // No files means no query is needed, and 0 is returned.
        string[] files = System.IO.Directory.GetFiles(ImagesDirectory);
        if (files.Length == 0) return 0;
        // Names are compared without regard to case, matching how the file system here treats
        // them.
        HashSet<string> referenced = Read(db => db.Strings(
            "SELECT imageFile FROM item WHERE imageFile IS NOT NULL"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        foreach (string path in files)
        {
            if (referenced.Contains(System.IO.Path.GetFileName(path))) continue;
            // Unreferenced files younger than minimumAgeMinutes (10 by default) are kept, which
            // also spares temporary files being written right now.
            if (DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(path)
                < TimeSpan.FromMinutes(minimumAgeMinutes)) continue;
            try { System.IO.File.Delete(path); removed++; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// Errors are swallowed. A name whose file is already gone causes no exception, because
    /// File.Delete does not throw for a missing file.
    /// </summary>
    internal void RemoveImageFiles(IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            try { System.IO.File.Delete(System.IO.Path.Combine(ImagesDirectory, name)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The temporary name gets a random suffix in the same folder, so the move is a rename on one
    /// volume and concurrent writers never share a temporary file.
    /// </summary>
    internal static void WriteFileAtomically(string path, byte[] data)
    {
        string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        System.IO.File.WriteAllBytes(tmp, data);
        System.IO.File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Makes room for an incoming file import: a row whose hash marks it as
    /// still importing. The chunk stream then writes
    /// straight into <see cref="ImportDestination"/> — no byte array, no
    /// file wholly in memory.
    /// </summary>
    public ClipItem BeginFileImport(
        string sourceName, long bytes, string? app, string? appId,
        long? nowMs = null, AppBadge? badge = null)
    {
        // The limit is 2 GiB (2,147,483,648 bytes). A larger import throws before any row is
        // written.
        if (bytes > 2L * 1024 * 1024 * 1024)
            throw new FileTooLargeException(bytes, 2L * 1024 * 1024 * 1024, null);
        long now = nowMs ?? NowMs();
        // The id also names the folder that ImportDestination points the chunk stream at.
        string id = Guid.NewGuid().ToString("D").ToLowerInvariant();
        string name = FileNames.Sanitize(sourceName);
        string device = DeviceName;
        ClipItem? item = Write(db =>
        {
            // The row starts as pendingCreate with the importing hash and no metadata. The missing
            // metadata keeps FilesAwaitingUpload from picking it up, the unique hash keeps it out
            // of duplicate lookups, and the open-time sweep removes it after a crash. Chunks are 4
            // MiB, and a negative size is stored as 0.
            db.Execute(
                "INSERT INTO item (id, kind, device, platform, app, appId, copiedAt, hash, sortAt, state, opSeq, isRemote,\n"
                    + "  fileName, fileMime, fileBytes, fileChunkSize, fileChunks)\n"
                    + "VALUES (?, 'file', ?, ?, ?, ?, ?, ?, ?, 'pendingCreate', ?, 0, ?, ?, ?, ?, ?)",
                id, device, Platform, app, appId, now, ImportingPrefix + id, now, NextOpSeq(db),
                name, MimeTypes.ForFileName(name), Math.Max(0, bytes), 4 * 1024 * 1024,
                FileChunks.Count(bytes, 4 * 1024 * 1024));
            // Search on the sanitized name works while the file is still streaming.
            SetSearchKey(db, id, SearchKey.Make(name, app, device));
            if (appId is not null && badge is not null) SaveBadge(db, appId, badge);
            return FetchItem(db, id);
        });
        PostChange();
        return item!;
    }

    /// <summary>Where the chunks of <paramref name="id"/>'s file are to be written.</summary>
    public string ImportDestination(string id)
    {
        // Throws when the id has no file row; the folder itself is not created here.
        string name = Read(db => db.ScalarString(
            "SELECT fileName FROM item WHERE id = ? AND kind = 'file'", id))
            ?? throw new ItemNotFoundException(id);
        return System.IO.Path.Combine(FilesDirectory, id, name);
    }

    public CaptureResult CompleteFileImport(
        string id, ImportResult import, string? thumb = null, byte[]? thumbJpeg = null)
    {
        // A thumbnail that is not valid base64 is dropped rather than failing the import.
        if (thumbJpeg is null && thumb is not null)
            try { thumbJpeg = Convert.FromBase64String(thumb); } catch (FormatException) { thumb = null; }
        // The second value tells whether the folder named by the id must be removed once the
        // transaction has committed.
        var (result, conflictDir) = Write(db =>
        {
            Row? row = db.Row(
                "SELECT state, hash, fileName, fileMime, app, appId, copiedAt, device, platform, sortAt FROM item\n"
                    + "WHERE id = ? AND kind = 'file'", id);
            // Deleted while it was streaming: stay deleted, and drop what arrived.
            if (row is null || SyncStateText.Parse(row.StrN("state")) == SyncState.PendingDelete
                || !row.Str("hash")!.StartsWith(ImportingPrefix, StringComparison.Ordinal))
                return ((CaptureResult?)null, true);
            // Stored as "id/name" with a forward slash; LocalPathOf turns it into a platform path.
            string fileName = row.Str("fileName")!;
            string fileLocal = id + "/" + fileName;
            // Looks for another visible file row that already carries the final content hash.
            Row? duplicate = db.Row(
                "SELECT id, state, fileLocal FROM item\n"
                    + "WHERE hash = ? AND kind = 'file' AND state != 'pendingDelete' AND id != ?\n"
                    + "ORDER BY sortAt DESC, id DESC LIMIT 1", import.Hash, id);
            if (duplicate is not null)
            {
                string duplicateId = duplicate.Str("id")!;
                // Uses the import row's sortAt, the time the copy started, rather than the current
                // time.
                TouchRow(db, duplicateId, SyncStateText.Parse(duplicate.StrN("state")), row.Long("sortAt"));
                // The twin adopts this import's folder when it has no usable copy of its own.
                // Either way the import row is deleted, and the folder is removed only when it was
                // not adopted.
                bool adopted = duplicate.StrN("fileLocal") is not { } localPath
                    || !System.IO.File.Exists(LocalPathOf(localPath));
                if (adopted) db.Execute("UPDATE item SET fileLocal = ? WHERE id = ?", fileLocal, duplicateId);
                db.Execute("DELETE FROM item WHERE id = ?", id);
                return (new CaptureResult(FetchItem(db, duplicateId)!, false), !adopted);
            }
            // The chunk count is recomputed from the bytes actually received, with the same 4 MiB
            // chunk size used at the start.
            var file = new ItemFileInfo(fileName, row.StrN("fileMime") ?? "application/octet-stream",
                import.Bytes, 4 * 1024 * 1024, FileChunks.Count(import.Bytes, 4 * 1024 * 1024),
                thumb);
            string? appId = row.StrN("appId");
            // Device, platform, app and copy time come from the row written at the start; the
            // badge is read back from appBadge.
            var meta = ItemMeta.ForFile(file, import.Hash, row.StrN("device") ?? "",
                row.StrN("platform") ?? Platform, row.StrN("app"), appId, row.Long("copiedAt"),
                appId is null ? null : ReadBadge(db, appId));
            // Setting metadata and the final hash ends the import state and makes the row eligible
            // for FilesAwaitingUpload.
            db.Execute(
                "UPDATE item SET hash = ?, meta = ?, fileBytes = ?, fileChunks = ?, fileLocal = ?, thumb = ? WHERE id = ?",
                import.Hash, StoredMeta.WithoutThumb(meta.Encode(), ItemKind.File), import.Bytes,
                file.Chunks, fileLocal, thumbJpeg, id);
            return (new CaptureResult(FetchItem(db, id)!, true), false);
        });
        // Runs after the commit, so the folder disappears only once the row no longer needs it.
        if (conflictDir) RemoveFileDirs(new[] { id });
        PostChange();
        // A null result raises ItemNotFoundException only after the folder cleanup and PostChange
        // have run.
        return result ?? throw new ItemNotFoundException(id);
    }

    /// <summary>Gives up on a copy that never finished. Best effort: a crash bypasses it, and the next start sweeps instead.</summary>
    public void AbandonFileImport(string id)
    {
        // The row is deleted only while its hash still carries the importing prefix.
        Write(db => db.Execute(
            "DELETE FROM item WHERE id = ? AND kind = 'file' AND substr(hash, 1, 10) = ?", id, ImportingPrefix));
        RemoveFileDirs(new[] { id });
        PostChange();
    }

    /// <summary>
    /// Requiring metadata excludes imports still streaming; the order follows opSeq, the same order
    /// as the other pending work.
    /// </summary>
    internal IReadOnlyList<string> FilesAwaitingUpload() =>
        Read(db => db.Strings(
            "SELECT id FROM item WHERE kind = 'file' AND state = 'pendingCreate' AND meta IS NOT NULL ORDER BY opSeq ASC, id ASC"));

    internal IReadOnlyList<FileDownloadCandidate> FilesNeedingDownload(long maxBytes, int limit = 50)
    {
        // Returns confirmed file rows with no local copy and at most maxBytes in size, newest
        // first, limit at a time.
        return Read(db => db.Rows(
            "SELECT id, fileBytes FROM item\n"
                + "WHERE kind = 'file' AND fileLocal IS NULL AND state IN ('synced', 'pendingPatch') AND fileBytes <= ?\n"
                + "ORDER BY sortAt DESC, id DESC LIMIT ?", maxBytes, limit)
            .Select(r => new FileDownloadCandidate(r.Str("id")!, r.Long("fileBytes"))).ToList());
    }

    /// <summary>
    /// The partial file sits inside the item's own folder, so removing that folder also clears an
    /// abandoned download.
    /// </summary>
    internal string DownloadPartPath(string id) =>
        System.IO.Path.Combine(FilesDirectory, id, DownloadPartName);

    internal string SaveDownloadedFile(string id, string partPath)
    {
        // A missing or tombstoned row removes the folder, discarding the partial file with it, and
        // throws.
        string? fileName = Read(db => db.ScalarString(
            "SELECT fileName FROM item WHERE id = ? AND kind = 'file' AND state != 'pendingDelete'", id));
        if (fileName is null) { RemoveFileDirs(new[] { id }); throw new ItemNotFoundException(id); }
        string path = System.IO.Path.Combine(FilesDirectory, id, fileName);
        // The file takes its final name before the row points at it.
        System.IO.File.Move(partPath, path, overwrite: true);
        // The update checks again that the row is not a tombstone, because the row can change
        // between the read above and this write.
        bool stored = Write(db => db.Execute(
            "UPDATE item SET fileLocal = ? WHERE id = ? AND state != 'pendingDelete'",
            id + "/" + fileName, id) > 0);
        if (!stored) { RemoveFileDirs(new[] { id }); throw new ItemNotFoundException(id); }
        PostChange();
        return path;
    }

    public string? LocalFilePath(string id)
    {
        // Null when no local copy is recorded or the row does not exist.
        string? local = Read(db => db.ScalarString(
            "SELECT fileLocal FROM item WHERE id = ?", id));
        if (local is null) return null;
        string path = LocalPathOf(local);
        if (System.IO.File.Exists(path)) return path;
        // The stale path is cleared only if fileLocal still holds the same value, so a copy saved
        // meanwhile is kept.
        Write(db => db.Execute(
            "UPDATE item SET fileLocal = NULL WHERE id = ? AND fileLocal = ?", id, local));
        PostChange();
        return null;
    }

    /// <summary>Frees cached files down to the budget, oldest first.</summary>
    public int EvictFileCache(long limitBytes, IReadOnlySet<string>? keep = null)
    {
        // Totals the size of every cached file, then walks from oldest to newest, clearing
        // fileLocal until the total fits the limit. Ids in keep and rows that are not synced or
        // pendingPatch are never evicted. For example, with a 100 MB limit and cached files of 60,
        // 30 and 50 MB (oldest first, all synced), the total is 140, so the 60 MB file goes and
        // the remaining 80 fits.
        var (removed, dirs) = Write(db =>
        {
            List<Row> rows = db.Rows(
                "SELECT id, fileLocal, fileBytes, state FROM item\n"
                    + "WHERE kind = 'file' AND fileLocal IS NOT NULL ORDER BY sortAt ASC, id ASC");
            long total = rows.Sum(r => r.Long("fileBytes"));
            var dirs = new List<string>();
            int removed = 0;
            foreach (Row row in rows)
            {
                if (total <= limitBytes) break;
                string id = row.Str("id")!;
                if (keep?.Contains(id) == true) continue;
                SyncState state = SyncStateText.Parse(row.StrN("state"));
                if (state is not (SyncState.Synced or SyncState.PendingPatch)) continue;
                db.Execute("UPDATE item SET fileLocal = NULL WHERE id = ?", id);
                // The folder to delete is the first segment of fileLocal, which can differ from
                // the row's id after adoption.
                dirs.Add(FirstSegment(row.Str("fileLocal")!));
                total -= row.Long("fileBytes");
                removed++;
            }
            return (removed, dirs);
        });
        RemoveFileDirs(dirs);
        if (removed > 0) PostChange();
        return removed;
    }

    /// <summary>
    /// ListSql drives a search from the full-text matches when there are at most this many.
    /// UpdatePinPrefs reads up to twice this many pinned items.
    /// </summary>
    internal const int FewMatches = 1000;
    internal string LocalPathOf(string fileLocal)
        => System.IO.Path.Combine(FilesDirectory, fileLocal.Replace('/', System.IO.Path.DirectorySeparatorChar));
    /// <summary>
    /// Splits on either slash; for example, "abc/report.pdf" gives "abc".
    /// </summary>
    private static string FirstSegment(string fileLocal) => fileLocal.Split(['/', '\\'])[0];

    internal static List<string> FileDirs(Db db, string @where, params object?[] args)
    {
        var names = new List<string>();
        foreach (Row row in db.Rows($"SELECT id, fileLocal FROM item WHERE kind = 'file' AND ({@where})", args))
        {
            names.Add(row.Str("id")!);
            if (row.StrN("fileLocal") is { } local) names.Add(FirstSegment(local));
        }
        return names;
    }

    internal void RemoveFileDirs(IEnumerable<string> names)
    {
        // Duplicates are dropped ignoring case. Names that are empty, "." or "..", or that contain
        // a separator or colon, are skipped, so only folders directly inside FilesDirectory can be
        // deleted.
        foreach (string name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only ever our own single-segment folders: an item id, or a download folder.
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(['/', '\\', ':']) >= 0) continue;
            try { System.IO.Directory.Delete(System.IO.Path.Combine(FilesDirectory, name), recursive: true); }
            catch (System.IO.DirectoryNotFoundException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Sweeps leftovers of imports that died with the process, and unreferenced file folders.</summary>
    private void CleanUpFilesAtOpen()
    {
        // Imports interrupted by a crash are deleted together with their folders before the folder
        // scan below.
        List<string> partial = Write(db =>
        {
            List<string> dirs = FileDirs(db, "substr(hash, 1, 10) = 'importing:'");
            db.Execute("DELETE FROM item WHERE kind = 'file' AND substr(hash, 1, 10) = 'importing:'");
            return dirs;
        });
        RemoveFileDirs(partial);
        // Any folder under FilesDirectory that no visible file row names, by id or by fileLocal,
        // is removed, including the folders of tombstoned rows.
        var referenced = Read(db => FileDirs(db, "state != 'pendingDelete'")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        RemoveFileDirs(System.IO.Directory.GetDirectories(FilesDirectory)
            .Select(System.IO.Path.GetFileName).OfType<string>().Where(name => !referenced.Contains(name)));
    }

    // MARK: - Synced preferences

    // Pins *follow* the remembered order; adding an item never touches it.
    // For the settings form: last received version, or defaults.
    private static PinPrefs ReadPinPrefs(Db db) =>
        GetSetting(db, PrefsKey.Doc) is { } doc
            ? SyncedPrefs.Parse(System.Text.Encoding.UTF8.GetBytes(doc))?.Pins ?? PinPrefs.Defaults
            : PinPrefs.Defaults;

    /// <summary>The whole document, including the parts this version doesn't edit.</summary>
    public SyncedPrefs SyncedPrefs =>
        GetString(PrefsKey.Doc) is { } doc
            ? SyncedPrefs.Parse(System.Text.Encoding.UTF8.GetBytes(doc)) ?? new()
            : new SyncedPrefs();

    /// <summary>
    /// Read through the read connection; defaults come back when no document is stored or it does
    /// not parse.
    /// </summary>
    public PinPrefs PinPrefs => Read(ReadPinPrefs);

    /// <summary>
    /// Reads current preferences, calls transform with the current pinned ids, and
    /// stores the result; nothing happens when transform answers with what is already
    /// there. force goes through regardless — to survive a conflict.
    /// </summary>
    public void UpdatePinPrefs(Func<PinPrefs, IReadOnlyList<string>, PinPrefs> transform, bool force = false)
    {
        // Reads the document, lists the pinned ids, calls transform and, when the result differs
        // (or force is set), stores the new document and raises the dirty counter. All of this
        // happens in one transaction. Changed is raised only when something was stored.
        if (Write(db =>
        {
            SyncedPrefs current = GetSetting(db, PrefsKey.Doc) is { } doc
                ? SyncedPrefs.Parse(System.Text.Encoding.UTF8.GetBytes(doc)) ?? new()
                : new SyncedPrefs();
            // The one-character text preview keeps this listing light, since only the ids are
            // used.
            IReadOnlyList<ClipItem> pinned = FetchItems(db, new ItemQuery
            {
                Filter = ItemFilter.Pinned,
                Limit = FewMatches * 2,
                TextPreviewLength = 1,
            });
            List<string> ids = pinned.Select(x => x.Id).ToList();
            PinPrefs pins = transform(current.Pins, ids);
            if (!force && pins.Equals(current.Pins)) return false;

            SetSetting(db, PrefsKey.Doc, System.Text.Encoding.UTF8.GetString(current.WithPins(pins).Json()));
            // The counter lets MarkPrefsSent clear the dirty mark only for the version it sent.
            // For example, sending at 3 while a later edit raises it to 4 leaves 4 in place.
            long generation = ParseLong(GetSetting(db, PrefsKey.Dirty)) ?? 0;
            SetSetting(db, PrefsKey.Dirty, (generation + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            return true;
        })) PostChange();
    }

    internal int? PrefsRev(string groupId)
    {
        string? text = GetString(PrefsKey.Rev);
        if (text is null) return null;
        // The stored form is "groupId:rev". For example, "g1:7" gives 7 for group g1 and null for
        // any other group.
        string[] parts = text.Split(':', 2);
        // NumberStyles.None rejects signs and white space, so only plain digits count.
        return parts.Length == 2 && parts[0] == groupId
            && int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int rev) ? rev : null;
    }

    internal long? PrefsDirty => ParseLong(GetString(PrefsKey.Dirty));

    /// <summary>
    /// Where the data reset left the version counter; `null` until a counter
    /// has been accepted.
    /// </summary>
    internal int? ServerPrefsRev => ParseLong(GetString(PrefsKey.ServerRev)) is { } rev ? (int)rev : null;

    /// <summary>
    /// A null rev deletes the setting. No Changed is raised.
    /// </summary>
    internal void SetServerPrefsRev(int? rev) =>
        Write(db => SetSetting(db, PrefsKey.ServerRev,
            rev?.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    internal void MarkPrefsSent(string groupId, int rev, long? dirty)
    {
        Write(db =>
        {
            // Records the acknowledged revision for this group.
            SetSetting(db, PrefsKey.Rev, groupId + ":" + rev.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Cleared only if no local edit has raised the counter since the submitted value.
            if (dirty is { } submitted && ParseLong(GetSetting(db, PrefsKey.Dirty)) == submitted)
                SetSetting(db, PrefsKey.Dirty, null);
        });
    }

    internal void ApplyRemotePrefs(string groupId, byte[]? json, int rev, bool force = false)
    {
        if (Write(db =>
        {
            // Unless forced, a local unsent edit blocks the remote document completely, including
            // recording its revision.
            if (!force && GetSetting(db, PrefsKey.Dirty) is not null) return false;
            bool accepted = false;
            // A document that does not parse is ignored, but its revision is still recorded below.
            if (json is not null && SyncedPrefs.Parse(json) is not null)
            {
                SetSetting(db, PrefsKey.Doc, System.Text.Encoding.UTF8.GetString(json));
                accepted = true;
            }
            SetSetting(db, PrefsKey.Rev, groupId + ":" + rev.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Forcing drops local unsent edits along with the dirty mark.
            if (force) SetSetting(db, PrefsKey.Dirty, null);
            return accepted;
        })) PostChange();
    }

    // MARK: - Bulk delete

    /// <summary>How many items of that kind a delete-all of that kind would remove.</summary>
    public int DeletableCount(ItemKind kind) =>
        (int)(Read(db => db.ScalarLong(
            "SELECT COUNT(*) FROM item WHERE kind = ? AND pinned = 0 AND state != 'pendingDelete'",
            kind.RawValue())) ?? 0);

    /// <summary>
    /// Removes every unpinned item of that kind. Synced ones are tombstoned rather
    /// than removed, so the delete carries over to the rest of the group's devices.
    /// Returns the number removed.
    /// </summary>
    public int DeleteAll(ItemKind kind)
    {
        // Works like ClearHistory limited to one kind, but without the lastSeq shortcut: every
        // confirmed row becomes a tombstone, with consecutive opSeqs, oldest first.
        var (removed, imageFiles, fileDirs) = Write(db =>
        {
            List<Row> rows = db.Rows(
                "SELECT id, state, imageFile FROM item WHERE kind = ? AND pinned = 0 AND state != 'pendingDelete' ORDER BY sortAt ASC, id ASC",
                kind.RawValue());
            List<string> fileDirs = FileDirs(db, "kind = ? AND pinned = 0 AND state != 'pendingDelete'", kind.RawValue());
            List<string> fileNames = new();
            long opSeq = NextOpSeq(db);
            foreach (Row row in rows)
            {
                string id = row.Str("id")!;
                string? file = row.StrN("imageFile");
                if (file != null) fileNames.Add(file);
                SyncState state = SyncStateText.Parse(row.StrN("state"));
                // One that never reached the server has nothing to propagate.
                if (state == SyncState.PendingCreate || state == SyncState.LocalOnly)
                {
                    db.Execute("DELETE FROM item WHERE id = ?", id);
                }
                else
                {
                    TombstoneRow(db, id, opSeq++);
                }
            }
            return (rows.Count, fileNames, fileDirs);
        });
        RemoveImageFiles(imageFiles);
        RemoveFileDirs(fileDirs);
        PostChange();
        return removed;
    }

    /// <summary>
    /// Tombstones whose seq the last sync already covers, with that seq —
    /// the ones a batch request may ask the server to remove at once.
    /// </summary>
    internal (IReadOnlyList<string> Ids, long Confirmed) BatchableDeletes()
    {
        // The ids and the confirmed seq come from one read, so they agree with each other.
        // Tombstones without a seq are never included.
        return Read(db =>
        {
            long confirmed = ParseLong(GetSetting(db, Key.LastSeq)) ?? 0;
            List<string> ids = db.Rows(
                "SELECT id FROM item WHERE state = 'pendingDelete' AND seq IS NOT NULL AND seq <= ?\n"
                    + "ORDER BY opSeq", confirmed)
                .Select(r => r.Str("id")!).ToList();
            return ((IReadOnlyList<string>)ids, confirmed);
        });
    }

    /// <summary>Removes rows once their deletion has been announced.</summary>
    internal void RemoveDeleted(IReadOnlyList<string> ids)
    {
        // An empty list returns without writing and without raising Changed.
        if (ids.Count == 0) return;
        Write(db =>
        {
            // The state guard means only tombstones are removed; a row that is no longer a
            // tombstone stays.
            foreach (string id in ids)
                db.Execute("DELETE FROM item WHERE id = ? AND state = 'pendingDelete'", id);
        });
        PostChange();
    }

    // MARK: - Query

    /// <summary>
    /// Everything but the image bytes; those are read through <see cref="ImageData"/>.
    /// </summary>
    public IReadOnlyList<ClipItem> Items(ItemQuery? query = null) =>
        Read(db => FetchItems(db, query ?? new ItemQuery()));

    /// <summary>
    /// Builds the same query as a list with count set, so the count hides older duplicates exactly
    /// as the list does.
    /// </summary>
    public int CountItems(ItemFilter filter = ItemFilter.All, string? search = null) =>
        Read(db =>
        {
            var (sql, args) = ListSql(db, new ItemQuery { Filter = filter, Search = search }, count: true);
            return (int)(db.ScalarLong(sql, args) ?? 0);
        });

    /// <summary>
    /// Returns full text, or null for an unknown id; tombstones are returned too.
    /// </summary>
    public ClipItem? Item(string id) => Read(db => FetchItem(db, id));

    /// <summary>
    /// The stored metadata for sending to a server, or null when the item is not
    /// in the history. The thumbnail is put back in so the receiver can show
    /// a preview while the full content waits.
    /// </summary>
    public byte[]? MetaJson(string id) =>
        Read(db =>
        {
            // The thumbnail column is put back into the stored metadata according to the item's
            // kind; null when the row or its metadata is missing.
            Row? row = db.Row("SELECT kind, meta, thumb FROM item WHERE id = ?", id);
            byte[]? meta = row?.Bytes("meta");
            return meta is null ? null :
                StoredMeta.WithThumb(meta, ImageFormatExtensions.ParseItemKind(row!.StrN("kind")), row!.Bytes("thumb"));
        });

    // The metadata as stored, without the thumbnail that MetaJson re-adds.
    internal byte[]? StoredMetaJson(string id) =>
        Read(db => db.Scalar("SELECT meta FROM item WHERE id = ?", id) as byte[]);

    /// <summary>Local path of an image's full image, or null when it has not arrived.</summary>
    public string? ImageFilePath(string id) =>
        Read(db => db.ScalarString("SELECT imageFile FROM item WHERE id = ?", id)) is { } name
            ? System.IO.Path.Combine(ImagesDirectory, name) : null;

    /// <summary>The item's full image bytes, or null when it isn't stored locally.</summary>
    public byte[]? ImageData(string id)
    {
        // Null when no file is recorded or when reading it fails.
        string? path = ImageFilePath(id);
        if (path is null) return null;
        try { return System.IO.File.ReadAllBytes(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    internal ClipItem? FetchItem(Db db, string id)
    {
        // Reads the full text and reports it as not truncated.
        Row? row = db.Row($"SELECT {ItemColumns}, i.text, 0 AS textTruncated FROM item i WHERE i.id = ?", id);
        return row is null ? null : MakeItem(row);
    }

    internal IReadOnlyList<ClipItem> FetchItems(Db db, ItemQuery query)
    {
        (string sql, object?[] args) = ListSql(db, query, count: false);
        // Rows come back newest first as ordered by ListSql.
        List<ClipItem> items = db.Rows(sql, args).Select(MakeItem).ToList();
        // Pins are kept in the remembered order, not by when they were saved —
        // see PinPrefs.
        return query.Filter == ItemFilter.Pinned
            ? ReadPinPrefs(db).Arrange(items, x => x.Id) : items;
    }

    /// <summary>
    /// Returns the planner's detail lines, one per line, for the same SQL that FetchItems would
    /// run.
    /// </summary>
    internal string QueryPlan(ItemQuery query) => Read(db =>
    {
        var (sql, args) = ListSql(db, query, count: false);
        return string.Join('\n', db.Rows("EXPLAIN QUERY PLAN " + sql, args).Select(r => r.StrN("detail")));
    });

    private static (string Sql, object?[] Args) ListSql(Db db, ItemQuery query, bool count)
    {
        // Builds the visibility conditions for a table alias: not a tombstone, plus the pinned or
        // kind condition of the filter.
        string cond(string alias)
        {
            var c = new List<string> { alias + ".state != 'pendingDelete'" };
            if (query.Filter == ItemFilter.Pinned) c.Add(alias + ".pinned = 1");
            if (query.Filter == ItemFilter.Images) c.Add(alias + ".kind = 'image'");
            if (query.Filter == ItemFilter.Files) c.Add(alias + ".kind = 'file'");
            return string.Join(" AND ", c);
        }

        // The search text is trimmed and folded the same way stored keys are; blank text means no
        // search at all.
        string term = query.Search is null ? "" : SearchKey.Fold(query.Search.Trim());
        bool searching = term.Length > 0;
        var args = new List<object?>();
        string ctes = "";
        bool fast = false;
        if (searching)
        {
            // Terms of three or more characters use a full-text phrase match plus an instr scan
            // over long keys marked as tails. For example, "ab" goes through the plain instr scan
            // below, while "abc" uses the full-text index.
            if (term.EnumerateRunes().Count() >= 3)
            {
                // Wrapped as an FTS phrase, with inner quotes doubled; say "hi" becomes "say
                // ""hi""" in quotes.
                string match = "\"" + term.Replace("\"", "\"\"") + "\"";
                ctes = "matches AS MATERIALIZED (\n"
                    + "  SELECT s.id FROM item_search_fts f JOIN item_search s ON s.n = f.rowid WHERE item_search_fts MATCH ?\n"
                    + "  UNION SELECT id FROM item_search INDEXED BY item_search_tails WHERE tail = 1 AND instr(key, ?) > 0),\n";
                args.Add(match);
                args.Add(term);
                // Counts the full-text hits. When there are at most FewMatches, the query starts
                // from the matches and looks items up by id. Otherwise it walks the list index and
                // checks membership in the matches.
                fast = (db.ScalarLong(
                    "SELECT COUNT(*) FROM item_search_fts WHERE item_search_fts MATCH ?", match) ?? 0) <= FewMatches;
            }
            else
            {
                ctes = "matches AS MATERIALIZED (SELECT id FROM item_search WHERE instr(key, ?) > 0), ";
                args.Add(term);
            }
        }
        string from = fast ? "matches m JOIN item i INDEXED BY item_by_id ON i.id = m.id"
            : "item i INDEXED BY item_list";
        // Only the slow path filters by membership here; the fast path already starts from the
        // matches.
        string mine = searching && !fast ? " AND i.id IN (SELECT id FROM matches)" : "";
        string theirs = searching ? " AND j.id IN (SELECT id FROM matches)" : "";
        // Lists a row only if no newer visible row with the same hash and kind exists (one that
        // also matches the search, when searching). Equal sortAt values are broken by id. For
        // example, two copies sorted at 100 with ids "a" and "b" list only "b".
        string candidates =
            $"SELECT i.id, i.sortAt FROM {from}\nWHERE {cond("i")}{mine}\n"
            + $"  AND NOT EXISTS (\n    SELECT 1 FROM item j INDEXED BY item_dedup\n    WHERE j.hash = i.hash AND j.kind = i.kind AND {cond("j")}{theirs}\n"
            + "      AND (j.sortAt > i.sortAt OR (j.sortAt = i.sortAt AND j.id > i.id)))";

        // Trailing commas and spaces are trimmed from the CTE list, because the count query adds
        // no further CTE after it.
        if (count)
            return ((searching ? "WITH " + ctes.TrimEnd(' ', ',', '\r', '\n') + " " : "")
                    + "SELECT COUNT(*) FROM (" + candidates + ")",
                args.ToArray());

        // The MATERIALIZED/INDEXED hints above stop the planner from flattening
        // the CTEs back into this join, which reads the whole table whatever
        // the LIMIT says.
        args.Add(Math.Max(0, query.Limit));
        string select;
        if (query.TextPreviewLength is { } n)
        {
            // For example, with n = 200 and 500 characters of text, the first 200 are returned and
            // textTruncated is 1.
            select = "substr(i.text, 1, ?) AS text, (length(i.text) > ?) AS textTruncated";
            args.Add(n);
            args.Add(n);
        }
        else select = "i.text, 0 AS textTruncated";
        // The limited set of ids is materialized first and then joined back for all columns,
        // keeping the newest-first order.
        return ($"WITH {ctes}hits AS MATERIALIZED ({candidates}\n  ORDER BY i.sortAt DESC, i.id DESC\n  LIMIT ?)\n"
                + $"SELECT {ItemColumns}, {select} FROM hits h JOIN item i ON i.id = h.id\nORDER BY h.sortAt DESC, h.id DESC",
            args.ToArray());
    }

    /// <summary>
    /// Every column <see cref="MakeItem"/> needs except the text, so a page
    /// costs nothing but its thumbnails.
    /// </summary>
    private const string ItemColumns =
        "i.id, i.kind, i.device, i.platform, i.app, i.appId, i.copiedAt, i.hash, i.imageFormat,\n"
        + "i.imageWidth, i.imageHeight, i.imageBytes, i.thumb, i.imageFile, i.hasBlob, i.pinned,\n"
        + "i.sortAt, i.seq, i.state, i.isRemote, i.fileName, i.fileMime, i.fileBytes, i.fileChunkSize,\n"
        + "i.fileChunks, i.fileLocal";

    /// <summary>
    /// An unknown image format leaves Image null. Missing file chunk values default to 4 MiB and 1
    /// chunk. A file row counts as importing while its hash carries the prefix.
    /// </summary>
    private ClipItem MakeItem(Row row)
    {
        ItemKind kind = ImageFormatExtensions.ParseItemKind(row.StrN("kind"));
        ClipImageInfo? image = null;
        if (kind == ItemKind.Image && ImageFormatExtensions.ParseImageFormat(row.StrN("imageFormat")) is { } format)
        {
            image = new ClipImageInfo(format, row.IntN("imageWidth") ?? 0, row.IntN("imageHeight") ?? 0,
                row.IntN("imageBytes") ?? 0);
        }
        string? file = row.StrN("imageFile");
        ClipFileInfo? fileInfo = null;
        if (kind == ItemKind.File && row.StrN("fileName") is { } fileName)
        {
            fileInfo = new ClipFileInfo(fileName, row.StrN("fileMime") ?? "application/octet-stream", row.Long("fileBytes"),
                row.IntN("fileChunkSize") ?? 4 * 1024 * 1024, row.IntN("fileChunks") ?? 1);
        }
        string? local = row.StrN("fileLocal");
        return new ClipItem
        {
            File = fileInfo,
            FilePath = local is null ? null : LocalPathOf(local),
            IsImporting = kind == ItemKind.File && row.Str("hash")!.StartsWith(ImportingPrefix, StringComparison.Ordinal),
            Id = row.Str("id")!,
            Kind = kind,
            Text = row.StrN("text"),
            IsTextTruncated = row.Bool("textTruncated"),
            Device = row.StrN("device") ?? "",
            Platform = row.StrN("platform") ?? "",
            App = row.StrN("app"),
            AppId = row.StrN("appId"),
            CopiedAtMs = row.Long("copiedAt"),
            Hash = row.Str("hash")!,
            Image = image,
            Thumbnail = row.Bytes("thumb"),
            Pinned = row.Bool("pinned"),
            SortAtMs = row.Long("sortAt"),
            Seq = row.LongN("seq"),
            SyncState = SyncStateText.Parse(row.StrN("state")),
            IsRemote = row.Bool("isRemote"),
            HasBlob = row.Bool("hasBlob"),
            ImageFilePath = file is null ? null : System.IO.Path.Combine(ImagesDirectory, file),
        };
    }

    // MARK: - Settings that group retention overrides

    public GroupPlan KnownPlan(string groupId)
    {
        // The stored form is "groupId:plan". A missing value, or one for another group, reads as
        // Free.
        string? text = GetString(GroupPlanKey);
        if (text is null) return GroupPlan.Free;
        string[] parts = text.Split(':', 2);
        return parts.Length == 2 && parts[0] == groupId ? GroupPlanValues.Parse(parts[1]) : GroupPlan.Free;
    }

    /// <summary>
    /// Stored for this group only, replacing any plan stored for another group. No Changed is
    /// raised.
    /// </summary>
    internal void SetKnownPlan(string groupId, GroupPlan plan) =>
        Write(db => SetSetting(db, GroupPlanKey, groupId + ":" + GroupPlanValues.Wire(plan)));

    public GroupLimits? KnownLimits(string groupId)
    {
        string? text = GetString(GroupLimitsKey);
        if (text is null) return null;
        // Malformed JSON, a value that is not an object, or one for another group all give null.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(text);
            System.Text.Json.JsonElement root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || Json.String(root, "groupId") != groupId) return null;
            return GroupLimits.FromJson(root, 0);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Passing null limits removes the stored value.
    /// </summary>
    internal void SetKnownLimits(string groupId, GroupLimits? limits) =>
        Write(db =>
        {
            SetSetting(db, GroupLimitsKey, limits is null ? null : EncodeLimits(groupId, limits));
            return true;
        });

    /// <summary>
    /// Writes a flat JSON object tagged with the group id; proUntil is left out when it is null.
    /// </summary>
    private static string EncodeLimits(string groupId, GroupLimits limits)
    {
        using var stream = new System.IO.MemoryStream();
        var writer = new System.Text.Json.Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("groupId", groupId);
        writer.WriteString("plan", GroupPlanValues.Wire(limits.Plan));
        if (limits.ProUntil is { } until) writer.WriteNumber("proUntil", until);
        writer.WriteNumber("quotaBytes", limits.QuotaBytes);
        writer.WriteNumber("maxFileBytes", limits.MaxFileBytes);
        writer.WriteNumber("maxRetentionDays", limits.MaxRetentionDays);
        writer.WriteEndObject();
        writer.Flush();
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    // MARK: - Group settings

    /// <summary>
    /// What the group settings form opens with: the last received values, from
    /// the last sync or the last write, or null. No IO: opening the form must
    /// not touch the server.
    /// </summary>
    public KeepHistory? KnownKeepHistory(string groupId) => LoadSettings(GroupSettingsKey, groupId)?.Retention;

    /// <summary>
    /// Null when nothing is stored for this group or the stored usage lacks a byte count.
    /// </summary>
    public GroupUsage? KnownUsage(string groupId) => LoadSettings(GroupSettingsKey, groupId)?.Usage;

    /// <summary>
    /// Read from a separate key, so a retention change waiting to be sent does not hide the last
    /// received value.
    /// </summary>
    public KeepHistory? PendingKeepHistory(string groupId) => LoadSettings(PendingRetentionKey, groupId)?.Retention;

    /// <summary>Remembers the last answer, keeping values that answer didn't carry.</summary>
    internal bool SaveKnownSettings(string groupId, KeepHistory? retention, GroupUsage? usage) =>
        Write(db =>
        {
            // A value stored for another group counts as no previous value.
            StoredSettings? previous = ParseSettings(GetSetting(db, GroupSettingsKey), groupId);
            // Each null argument keeps the previous value. For example, with stored (R, U), a call
            // with (null, U2) stores (R, U2).
            var next = new StoredSettings(
                GroupId: groupId,
                Retention: retention ?? previous?.Retention,
                Usage: usage ?? previous?.Usage);
            // Record equality over all three fields; false means nothing was written.
            if (next == previous) return false;
            SetSetting(db, GroupSettingsKey, EncodeSettings(next));
            return true;
        });

    internal void SetPendingKeepHistory(string groupId, KeepHistory value) =>
        Write(db =>
        {
            // Replaces any pending value; usage is never stored under this key.
            SetSetting(db, PendingRetentionKey,
                EncodeSettings(new StoredSettings(groupId, value, null)));
            return true;
        });

    /// <summary>
    /// Clears the pending override on a write's acknowledgement. A different
    /// pending value is kept, and false comes back so the caller knows it
    /// has to send again.
    /// </summary>
    internal bool SettlePendingKeepHistory(string groupId, KeepHistory sent) =>
        Write(db =>
        {
            // With nothing pending there is nothing to settle, so the method reports success.
            string? text = GetSetting(db, PendingRetentionKey);
            if (text is null) return true;
            // A pending value stored for another group parses as null, does not match, and is
            // kept.
            StoredSettings? pending = ParseSettings(text, groupId);
            if (pending?.Retention != sent) return false;
            SetSetting(db, PendingRetentionKey, null);
            return true;
        });

    /// <summary>
    /// Removes the pending value whatever it is.
    /// </summary>
    internal void ClearPendingKeepHistory() =>
        Write(db => SetSetting(db, PendingRetentionKey, null));

    private StoredSettings? LoadSettings(string key, string groupId)
    {
        string? text = GetString(key);
        // Read through the read connection; null when the key is absent, malformed or tagged with
        // another group.
        return text is null ? null : ParseSettings(text, groupId);
    }

    // For the drift check (SaveKnownSettings short-circuits the write when
    // nothing changed), so every field that can drift counts — not
    // retention alone.
    private sealed record StoredSettings(string GroupId, KeepHistory? Retention, GroupUsage? Usage);

    /// <summary>
    /// Usage exists only when "bytes" is present, with quota and autoBudget defaulting to 0.
    /// Retention is whatever KeepHistoryValues.Parse makes of the stored text.
    /// </summary>
    private static StoredSettings? ParseSettings(string? json, string groupId)
    {
        if (json is null) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            System.Text.Json.JsonElement root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || Json.String(root, "groupId") != groupId) return null;
            GroupUsage? usage = Json.Long(root, "bytes") is { } bytes
                ? new GroupUsage(bytes, Json.Long(root, "quota") ?? 0,
                    Json.Long(root, "autoBudget") ?? 0)
                : null;
            return new StoredSettings(groupId,
                KeepHistoryValues.Parse(Json.String(root, "retention")), usage);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null fields are left out, so ParseSettings rebuilds the same record from the text.
    /// </summary>
    private static string EncodeSettings(StoredSettings s)
    {
        using var stream = new System.IO.MemoryStream();
        var writer = new System.Text.Json.Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("groupId", s.GroupId);
        if (s.Retention is { } retention) writer.WriteString("retention", KeepHistoryValues.Wire(retention));
        if (s.Usage is { } usage)
        {
            writer.WriteNumber("bytes", usage.Bytes);
            writer.WriteNumber("quota", usage.Quota);
            writer.WriteNumber("autoBudget", usage.AutoBudget);
        }
        writer.WriteEndObject();
        writer.Flush();
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Unsynced work, oldest first.</summary>
    public IReadOnlyList<PendingOperation> PendingOperations() => Read(db =>
        db.Rows(
            "SELECT id, state, opSeq, seq, kind, pinned, pendingPinned, pendingTouch, hasBlob, sortAt FROM item\n"
            + "WHERE state IN ('pendingCreate', 'pendingPatch', 'pendingDelete')\nORDER BY opSeq ASC, id ASC")
        .Select(row =>
        {
            // Each pending state maps to an action, with pendingDelete handled by the default arm.
            // Only a patch carries pendingPinned and the touch flag. The select's order by opSeq
            // is the order the operations should be sent in.
            SyncState syncState = SyncStateText.Parse(row.StrN("state"));
            PendingAction action = syncState switch
            {
                SyncState.PendingCreate => PendingAction.Create,
                SyncState.PendingPatch => PendingAction.Patch,
                _ => PendingAction.Delete,
            };
            return new PendingOperation(
                row.Str("id")!, action,
                action == PendingAction.Patch ? row.BoolN("pendingPinned") : null,
                action == PendingAction.Patch && row.Bool("pendingTouch"),
                row.Long("opSeq"), row.LongN("seq"),
                ImageFormatExtensions.ParseItemKind(row.StrN("kind")), row.Bool("pinned"),
                row.Bool("hasBlob"), row.Long("sortAt"));
        }).ToList());

    /// <summary>
    /// Random, lower-case hex ID for this store. It stays stable across launches,
    /// but it is not derived from hardware or the host.
    /// </summary>
    public string DeviceId() => Write(db =>
    {
        // Runs as a write so that two first calls cannot create two different ids. 16 random bytes
        // give 32 lower-case hex characters.
        if (GetSetting(db, DeviceIdKey) is { } existing) return existing;
        string created = Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
            .ToLowerInvariant();
        SetSetting(db, DeviceIdKey, created);
        return created;
    });

    /// <summary>Drops the stored ID. The next DeviceId creates a replacement.</summary>
    public void ResetDeviceId() => SetString(DeviceIdKey, null);

    /// <summary>
    /// Counts every pinned row that is not a tombstone, including older duplicates.
    /// </summary>
    public int PinnedCount() =>
        (int)(Read(db => db.ScalarLong("SELECT COUNT(*) FROM item WHERE pinned = 1 AND state != 'pendingDelete'")) ?? 0);

    // MARK: - Erasing

    /// <summary>
    /// Removes every row and badge, and everything inside the image and file
    /// folders. The folders themselves stay.
    /// </summary>
    public void EraseLocalHistory()
    {
        // The setting table is left as it is, so lastSeq and the other markers survive the erase.
        Write(db =>
        {
            db.Execute("DELETE FROM item");
            db.Execute("DELETE FROM appBadge");
            return 0;
        });
        // Every entry in both folders is removed after the commit, whether or not a row ever
        // referenced it; failures are skipped.
        foreach (string folder in new[] { ImagesDirectory, FilesDirectory })
        {
            if (!System.IO.Directory.Exists(folder)) continue;
            foreach (string path in System.IO.Directory.EnumerateFileSystemEntries(folder))
            {
                try
                {
                    if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, recursive: true);
                    else System.IO.File.Delete(path);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        PostChange();
    }

    /// <summary>
    /// One count across all three pending states.
    /// </summary>
    public int PendingCount() =>
        (int)(Read(db => db.ScalarLong(
            "SELECT COUNT(*) FROM item WHERE state IN ('pendingCreate', 'pendingPatch', 'pendingDelete')")) ?? 0);

    // MARK: - Server records

    internal const int ApplyBatchRecords = 25;
    /// <summary>
    /// A batch closes at 25 records or when the next record's metadata would push it past 2 MiB. A
    /// single record larger than that still forms a batch of its own.
    /// </summary>
    internal const int ApplyBatchBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Applies server records: inserts, updates synced rows, removes tombstoned
    /// ones. Content-addressing makes concurrent senders converge on the same id.
    /// </summary>
    public ApplySummary Apply(IReadOnlyList<ServerRecord> records, Sealer sealer)
    {
        // An empty input writes nothing and raises no Changed.
        if (records.Count == 0) return new ApplySummary(0, 0, 0, 0);
        var total = new ApplySummary(0, 0, 0, 0);
        var images = new List<string>();
        var dirs = new List<string>();
        // Records are decrypted before each batch's write, so the write lock is not held while
        // opening them. Each batch commits on its own. File and folder names are collected across
        // all batches.
        foreach (List<ServerRecord> batch in Batches(records))
        {
            Dictionary<string, OpenedRecord> opened = Open(batch, sealer);
            ApplySummary part = ApplyBatch(batch, opened, images, dirs);
            total = new ApplySummary(
                total.Inserted + part.Inserted, total.Updated + part.Updated,
                total.Removed + part.Removed, total.Skipped + part.Skipped);
        }
        // Files only after their rows are gone: a reader must never find a
        // row whose file is missing.
        RemoveImageFiles(images);
        RemoveFileDirs(dirs);
        if (total.Changed) PostChange();
        return total;
    }

    /// <summary>
    /// Sizes are the lengths of the base64 metadata text. For example, 30 small records give
    /// batches of 25 and 5, and records of 1.5 MiB and 1 MiB land in separate batches.
    /// </summary>
    private static IEnumerable<List<ServerRecord>> Batches(IReadOnlyList<ServerRecord> records)
    {
        var current = new List<ServerRecord>();
        long currentBytes = 0;
        foreach (ServerRecord record in records)
        {
            int size = record.Meta?.Length ?? 0;
            if (current.Count > 0 && (current.Count >= ApplyBatchRecords
                || currentBytes + size > ApplyBatchBytes))
            {
                yield return current;
                current = new List<ServerRecord>();
                currentBytes = 0;
            }
            current.Add(record);
            currentBytes += size;
        }
        if (current.Count > 0) yield return current;
    }

    /// <summary>
    /// Holds a decrypted record: its metadata, the JSON to store without the thumbnail, the
    /// thumbnail bytes and the search key.
    /// </summary>
    private sealed record OpenedRecord(ItemMeta Meta, byte[] StoredJson, byte[]? Thumb, string SearchKey);

    /// <summary>
    /// Deleted records and records that fail to open are left out of the dictionary. A thumbnail
    /// that is not valid base64 is dropped. A later record with the same id replaces an earlier
    /// one.
    /// </summary>
    private static Dictionary<string, OpenedRecord> Open(List<ServerRecord> batch, Sealer sealer)
    {
        var opened = new Dictionary<string, OpenedRecord>(StringComparer.Ordinal);
        foreach (ServerRecord record in batch)
        {
            if (record.Deleted || !TryOpenMeta(record, sealer, out ItemMeta meta, out byte[] plain)) continue;
            byte[]? thumb = null;
            if ((meta.Image?.Thumb ?? meta.File?.Thumb) is { } thumbB64)
                try { thumb = Convert.FromBase64String(thumbB64); } catch (FormatException) { }
            bool supported = meta.IsSupported;
            ItemKind kind = supported ? meta.Kind : ItemKind.Unsupported;
            string? fileName = supported && meta.File is { } file ? FileNames.Sanitize(file.Name) : null;
            // The thumbnail has its own column, so the stored copy goes without it.
            // One fold for every writer and for the queries — see SearchKey.
            string key = SearchKey.Make((supported ? meta.Text : null) ?? fileName ?? (supported ? meta.Image?.Ocr : null),
                meta.App, meta.Device);
            opened[record.Id] = new OpenedRecord(meta, StoredMeta.WithoutThumb(plain, kind), thumb, key);
        }
        return opened;
    }

    private ApplySummary ApplyBatch(
        List<ServerRecord> records, Dictionary<string, OpenedRecord> opened,
        List<string> files, List<string> dirs)
    {
        // Each record either deletes, updates, inserts or is skipped. Local pending work wins:
        // only rows in the synced state are updated from the server.
        return Write(db =>
        {
        int inserted = 0, updated = 0, removed = 0, skipped = 0;

        foreach (ServerRecord record in records)
        {
            Row? existingRow = db.Row(
                "SELECT id, hash, kind, state, seq, pinned, opSeq, imageFile, fileLocal FROM item WHERE id = ?",
                record.Id);
            SyncState existing = SyncStateText.Parse(existingRow?.StrN("state"));

            // A server deletion removes any local row that is not already a tombstone, pending
            // ones included, and queues its image file and folders for removal after the commit.
            if (record.Deleted)
            {
                if (existingRow is not null)
                {
                    if (existing == SyncState.PendingDelete)
                    {
                        skipped += 1;
                    }
                    else
                    {
                        string? file = existingRow.StrN("imageFile");
                        if (file != null) files.Add(file);
                        string id = existingRow.Str("id")!;
                        dirs.AddRange(FileDirs(db, "id = ?", id));
                        db.Execute("DELETE FROM item WHERE id = ?", id);
                        removed += 1;
                    }
                }
                else
                {
                    skipped += 1;
                }
                continue;
            }

            // Records that could not be opened are logged and counted in no total.
            if (!opened.TryGetValue(record.Id, out OpenedRecord? openedRecord))
            {
                CoreLog.Info($"record {record.Id}: could not be decrypted with this sync secret");
                continue;
            }
            ItemMeta meta = openedRecord.Meta;

            if (existingRow is not null)
            {
                string? fileLocal = existingRow.StrN("fileLocal");
                // A recorded copy whose file has vanished is forgotten, so FilesNeedingDownload
                // can fetch it again.
                if (fileLocal is not null && !System.IO.File.Exists(LocalPathOf(fileLocal)))
                {
                    db.Execute("UPDATE item SET fileLocal = NULL WHERE id = ?", record.Id);
                    dirs.Add(FirstSegment(fileLocal));
                    fileLocal = null;
                }
                if (existing == SyncState.Synced)
                {
                    // Content addressing makes the hash an integrity check:
                    // a record carrying a different hash is not an edit.
                    string? local = existingRow.Str("hash");
                    if (meta.Hash != local)
                    {
                        skipped++;
                        CoreLog.Info($"record {record.Id}: hash {meta.Hash} ignored, local is {local}");
                        continue;
                    }
                    // The server's pin applies only when no local pin change is waiting. COALESCE
                    // keeps the file columns when the metadata has no file part; the file name is
                    // sanitized as on insert. The state guard confines the update to synced rows.
                    db.Execute(
                        "UPDATE item SET seq = ?, hasBlob = ?, blobSize = ?, meta = ?, app = ?, appId = ?, searchKey = ?,\n"
                            + "  pinned = CASE WHEN pendingPinned IS NULL THEN ? ELSE pinned END,\n"
                            + "  fileName = COALESCE(?, fileName), fileMime = COALESCE(?, fileMime),\n"
                            + "  fileBytes = COALESCE(?, fileBytes), fileChunkSize = COALESCE(?, fileChunkSize),\n"
                            + "  fileChunks = COALESCE(?, fileChunks)\n"
                            + "WHERE id = ? AND state = 'synced'",
                        record.Seq, record.HasBlob, record.BlobSize,
                        openedRecord.StoredJson,
                        meta.App, meta.AppId, openedRecord.SearchKey, record.Pinned,
                        meta.File is { } file ? FileNames.Sanitize(file.Name) : null,
                        meta.File?.Mime, meta.File?.Bytes, meta.File?.ChunkSize, meta.File?.Chunks,
                        record.Id);
                    SetSearchKey(db, record.Id, openedRecord.SearchKey);
                    updated += 1;
                }
                else
                {
                    skipped += 1;
                }
                continue;
            }

            byte[]? thumbnail = openedRecord.Thumb;
            // The thumbnail lives in its own column, so the metadata copies used for the row are
            // stripped of it.
            var fileInfo = meta.File is null ? null : meta.File with { Thumb = null };
            var stripped = meta with { Image = meta.Image is null ? null : meta.Image with { Thumb = null }, File = fileInfo };
            // A record without a hash gets "fallback:" plus the id, or "unsupported:" plus the id
            // when its kind is unknown, so it never merges with another row.
            string hash = stripped.Hash.Length == 0
                ? (meta.IsSupported ? "fallback:" + record.Id : "unsupported:" + record.Id)
                : stripped.Hash;
            // Inserted as synced with opSeq 0 and no image file; an image with a blob waits for
            // ImagesNeedingDownload to fetch it.
            InsertRow(
                db, record.Id, stripped with { Hash = hash },
                openedRecord.StoredJson,
                thumbnail, null, record.HasBlob, record.BlobSize,
                record.Pinned, record.SortAt, record.Seq, SyncState.Synced, 0, isRemote: true,
                searchKey: openedRecord.SearchKey, metaIsStripped: true);
            inserted += 1;
        }

        return new ApplySummary(inserted, updated, removed, skipped);
        });
    }

    private static bool TryOpenMeta(ServerRecord record, Sealer sealer, out ItemMeta meta, out byte[] plain)
    {
        meta = null!;
        plain = [];
        // A record without metadata cannot be opened.
        if (record.Meta == null) return false;
        try
        {
            // Decodes the base64, opens it with the record's id, and parses the result. Only bad
            // base64, sealer failures and bad JSON count as failure; any other exception
            // propagates.
            plain = sealer.Open(Convert.FromBase64String(record.Meta), record.Id);
            meta = ItemMeta.Decode(plain);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or SealerException or System.Text.Json.JsonException)
        {
            return false;
        }
    }

    // MARK: - Reset and pruning

    /// <summary>
    /// Drops every confirmed synced row (seq set) and clears lastSeq, so the next
    /// sync pulls the group back from the start. Unconfirmed rows stay.
    /// </summary>
    public void ResetSynced()
    {
        // Only synced rows that have a seq are dropped. pendingPatch, pendingCreate, localOnly and
        // tombstone rows stay, as does any seq they carry.
        var (files, dirs) = Write(db =>
        {
            List<string> files = db.Strings(
                "SELECT imageFile FROM item WHERE state = 'synced' AND seq IS NOT NULL AND imageFile IS NOT NULL");
            List<string> dirs = FileDirs(db, "state = 'synced' AND seq IS NOT NULL");
            db.Execute("DELETE FROM item WHERE state = 'synced' AND seq IS NOT NULL");
            SetSetting(db, Key.LastSeq, "0");
            return (files, dirs);
        });
        RemoveImageFiles(files);
        RemoveFileDirs(dirs);
        PostChange();
    }

    /// <summary>
    /// Deletes unpinned rows older than the retention window and removes their stored
    /// image files. The window follows the group's setting, so a lowered one
    /// shortens history here at the next sync too. Pinned items and unsent pin
    /// changes are kept.
    /// </summary>
    public int Expire(long? nowMs = null, KeepHistory keep = KeepHistory.Auto)
    {
        // The cutoff is the current time minus the keep period.
        long cutoff = (nowMs ?? NowMs()) - KeepHistoryValues.PeriodMs(keep);
        var (removed, files, dirs) = Write(db =>
        {
            // The same three conditions select the image files, the folders and the rows to
            // delete: unpinned and older than the cutoff. Tombstones that still have a seq, and
            // rows with an unsent pin change, are excluded.
            List<string> files = db.Strings(
                "SELECT imageFile FROM item WHERE pinned = 0 AND sortAt < ?\n"
                    + "  AND (state != 'pendingDelete' OR seq IS NULL)\n"
                    + "  AND NOT (state = 'pendingPatch' AND pendingPinned IS NOT NULL) AND imageFile IS NOT NULL",
                cutoff);
            List<string> dirs = FileDirs(db,
                "pinned = 0 AND sortAt < ?\n"
                    + "  AND (state != 'pendingDelete' OR seq IS NULL)\n"
                    + "  AND NOT (state = 'pendingPatch' AND pendingPinned IS NOT NULL)", cutoff);
            int removed = db.Execute(
                "DELETE FROM item WHERE pinned = 0 AND sortAt < ?\n"
                    + "  AND (state != 'pendingDelete' OR seq IS NULL)\n"
                    + "  AND NOT (state = 'pendingPatch' AND pendingPinned IS NOT NULL)", cutoff);
            return (removed, files, dirs);
        });
        RemoveImageFiles(files);
        RemoveFileDirs(dirs);
        // Changed is raised only when at least one row went.
        if (removed > 0) PostChange();
        return removed;
    }

    public bool BackdateForTesting(string id, double days)
    {
        // For example, 1.5 days moves sortAt back 129,600,000 ms. The result says whether exactly
        // one row changed.
        long sortAt = NowMs() - (long)(days * 24 * 60 * 60 * 1000);
        bool ok = Write(db => db.Execute("UPDATE item SET sortAt = ? WHERE id = ?", sortAt, id) == 1);
        if (ok) PostChange();
        return ok;
    }

    // MARK: - Sync bookkeeping

    /// <summary>The server accepted a created item: confirm it and clear the flags.</summary>
    internal void MarkCreated(string id, ServerRecord record, long sentOpSeq)
    {
        Write(db =>
        {
            Row? row = db.Row(
                "SELECT state, seq, pinned, pendingPinned, pendingTouch, sortAt, opSeq FROM item WHERE id = ?", id);
            // The row was deleted outright while its create was in flight. A tombstone carrying
            // the server's seq is inserted so the deletion still reaches the server.
            if (row is null)
            {
                db.Execute(
                    "INSERT INTO item (id, kind, copiedAt, hash, sortAt, seq, state, opSeq, searchKey)\n"
                        + "VALUES (?, 'text', 0, ?, 0, ?, 'pendingDelete', ?, '')",
                    id, "deleted:" + id, record.Seq, NextOpSeq(db));
                return;
            }
            if (SyncStateText.Parse(row.StrN("state")) == SyncState.PendingCreate)
            {
                // The touch belongs to the sent create only if opSeq is unchanged. For example,
                // sending at 8 with the row now at 9 means it was touched afterwards.
                bool touchStillPending = row.Bool("pendingTouch") && row.Long("opSeq") != sentOpSeq;
                SettleCreate(db, id, record, row, touchStillPending);
            }
            else
            {
                // Already past creation: only raise the seq to the confirmed one.
                db.Execute(
                    "UPDATE item SET seq = MAX(COALESCE(seq, 0), ?) WHERE id = ?",
                    record.Seq, id);
            }
        });
        PostChange();
    }

    internal static void SettleCreate(
        Db db, string id, ServerRecord record, Row row, bool touchStillPending)
    {
        // A patch remains only when the local pin wish differs from what the server stored. For
        // example, a local wish of pinned with the server saying unpinned leaves the row
        // pendingPatch and pinned.
        bool pendingPatch = row.BoolN("pendingPinned") is { } wanted && wanted != record.Pinned;
        // A pending touch keeps the local sortAt; otherwise the server's sortAt is adopted.
        SyncState resting = pendingPatch || touchStillPending ? SyncState.PendingPatch : SyncState.Synced;
        db.Execute(
            "UPDATE item SET state = ?, seq = ?, hasBlob = ?, blobSize = ?,\n"
            + "  sortAt = CASE WHEN ? THEN sortAt ELSE ? END,\n"
            + "  pinned = ?, pendingPinned = ?, pendingTouch = ?\n"
            + "WHERE id = ?",
            SyncStateText.Raw(resting), record.Seq, record.HasBlob, record.BlobSize,
            touchStillPending, record.SortAt,
            pendingPatch ? row.BoolN("pendingPinned")! : record.Pinned,
            pendingPatch ? row.BoolN("pendingPinned") : null,
            touchStillPending,
            id);
    }

    internal void MarkPatched(string id, ServerRecord record, long sentOpSeq)
    {
        Write(db =>
        {
            Row? row = db.Row("SELECT state, pendingPinned, pendingTouch, opSeq FROM item WHERE id = ?", id);
            if (row is null)
            {
                // As in MarkCreated, a vanished row becomes a tombstone with the server's seq so
                // the deletion is still sent.
                db.Execute(
                    "INSERT INTO item (id, kind, copiedAt, hash, sortAt, seq, state, opSeq, searchKey)\n"
                        + "VALUES (?, 'text', 0, ?, 0, ?, 'pendingDelete', ?, '')",
                    id, "deleted:" + id, record.Seq, NextOpSeq(db));
                return;
            }
            // Rows that are no longer pendingPatch are left untouched.
            if (SyncStateText.Parse(row.StrN("state")) != SyncState.PendingPatch) return;
            // The pin stays pending only while the wish differs from what the server answered.
            bool pendingPinned = row.BoolN("pendingPinned") is { } wanted && wanted != record.Pinned;
            // The touch is still pending only if the row's opSeq moved after the patch was sent.
            bool pendingTouch = row.Bool("pendingTouch") && row.Long("opSeq") != sentOpSeq;
            SyncState next = pendingPinned || pendingTouch ? SyncState.PendingPatch : SyncState.Synced;
            db.Execute(
                "UPDATE item SET state = ?, seq = ?,\n"
                + "  pinned = COALESCE(?, pinned), pendingPinned = ?, pendingTouch = ?\n"
                + "WHERE id = ?",
                SyncStateText.Raw(next), record.Seq,
                pendingPinned ? row.BoolN("pendingPinned") : null,
                pendingPinned ? row.BoolN("pendingPinned") : null,
                pendingTouch,
                id);
        });
        PostChange();
    }

    internal void RemoveItem(string id)
    {
        var (file, dirs) = Write(db =>
        {
            // The image name and folders are read before the delete and removed after the commit.
            string? file = db.ScalarString("SELECT imageFile FROM item WHERE id = ?", id);
            List<string> dirs = FileDirs(db, "id = ?", id);
            db.Execute("DELETE FROM item WHERE id = ?", id);
            return (file, dirs);
        });
        if (file is not null) RemoveImageFiles(new[] { file });
        RemoveFileDirs(dirs);
        PostChange();
    }

    internal void MarkLocalOnly(string id)
    {
        // Only a pendingCreate row changes; the row is kept but will never be sent.
        Write(db => db.Execute(
            "UPDATE item SET state = 'localOnly', pendingPinned = NULL, pendingTouch = 0 WHERE id = ? AND state = 'pendingCreate'",
            id));
        PostChange();
    }

    internal void AbandonOperation(PendingOperation operation)
    {
        // A create becomes localOnly. A patch goes back to synced only if no newer edit changed
        // its opSeq. A delete removes the row.
        switch (operation.Action)
        {
            case PendingAction.Create:
                MarkLocalOnly(operation.Id);
                break;
            case PendingAction.Patch:
                Write(db => db.Execute(
                    "UPDATE item SET state = 'synced', pendingPinned = NULL, pendingTouch = 0\n"
                        + "WHERE id = ? AND state = 'pendingPatch' AND opSeq = ?",
                    operation.Id, operation.OpSeq));
                PostChange();
                break;
            default:
                RemoveItem(operation.Id);
                break;
        }
    }

    internal void RequeueAsCreate(string id)
    {
        // Only pendingPatch rows are requeued; they get a fresh opSeq and lose their seq and patch
        // flags.
        Write(db => db.Execute(
            "UPDATE item SET state = 'pendingCreate', seq = NULL, pendingPinned = NULL, pendingTouch = 0, opSeq = ?\n"
            + "WHERE id = ? AND state = 'pendingPatch'", NextOpSeq(db), id));
        PostChange();
    }

    internal void PrepareForNewGroup()
    {
        List<string> fileDirs = Write(db =>
        {
            // Tombstones belong to the old group and are dropped first.
            db.Execute("DELETE FROM item WHERE state = 'pendingDelete'");
            // File rows with no local copy are deleted, except localOnly rows and imports still
            // streaming, because there are no bytes to send for them.
            List<string> fileDirs = DropFilesWithoutLocalCopy(
                db, "state != 'localOnly' AND substr(hash, 1, 10) != 'importing:'");
            // Computed after the deletes. For example, with a highest opSeq of 20, three rows get
            // 21, 22 and 23, oldest first.
            long opSeq = NextOpSeq(db);
            List<string> ids = db.Strings(
                "SELECT id FROM item WHERE state != 'localOnly' ORDER BY sortAt ASC, id ASC");
            for (int i = 0; i < ids.Count; i++)
            {
                db.Execute(
                    "UPDATE item SET state = 'pendingCreate', seq = NULL, pendingPinned = NULL, pendingTouch = 0, opSeq = ?\n"
                    + "WHERE id = ?", opSeq + i, ids[i]);
            }
            // Resetting lastSeq and the markers makes the new group start from the beginning.
            SetSetting(db, Key.LastSeq, "0");
            SetSetting(db, Key.PendingClear, null);
            SetSetting(db, Key.AheadRecovery, null);
            return fileDirs;
        });
        RemoveFileDirs(fileDirs);
        PostChange();
    }

    internal List<string> DropFilesWithoutLocalCopy(Db db, string where)
    {
        var names = new List<string>();
        foreach (Row row in db.Rows($"SELECT id, fileLocal FROM item WHERE kind = 'file' AND ({@where})"))
        {
            bool hasCopy = row.StrN("fileLocal") is { } local && System.IO.File.Exists(LocalPathOf(local));
            if (hasCopy) continue;
            string id = row.Str("id")!;
            names.AddRange(FileDirs(db, "id = ?", id));
            db.Execute("DELETE FROM item WHERE id = ?", id);
        }
        return names;
    }

    /// <summary>
    /// Removes unsent copies whose content the server already holds, carrying
    /// a pin, a local image or a local file over to the synced twin.
    /// </summary>
    internal int DropLocalDuplicatesOfSynced()
    {
        // For each unsent row, looks for the newest synced or pendingPatch row with the same hash
        // and kind.
        int dropped = Write(db =>
        {
            int dropped = 0;
            foreach (Row row in db.Rows(
                "SELECT id, kind, hash, pinned, imageFile, fileLocal FROM item WHERE state = 'pendingCreate'"))
            {
                Row? twin = db.Row(
                    "SELECT id, pinned, imageFile, fileLocal, state FROM item\n"
                        + "WHERE hash = ? AND kind = ? AND state IN ('synced', 'pendingPatch')\n"
                        + "ORDER BY sortAt DESC, id DESC LIMIT 1",
                    row.Str("hash"), row.Str("kind"));
                if (twin is null) continue;
                string twinId = twin.Str("id")!;
                // A pin on the unsent copy is carried over to the twin as a pending patch with a
                // fresh opSeq.
                if (row.Bool("pinned") && !twin.Bool("pinned"))
                    db.Execute(
                        "UPDATE item SET pinned = 1, pendingPinned = 1, state = 'pendingPatch', opSeq = ? WHERE id = ?",
                        NextOpSeq(db), twinId);
                // The twin takes the local image if it has none; otherwise the local copy's file
                // is deleted.
                if (row.StrN("imageFile") is { } localImage)
                {
                    if (twin.StrN("imageFile") is null)
                        db.Execute("UPDATE item SET imageFile = ? WHERE id = ?", localImage, twinId);
                    else RemoveImageFiles(new[] { localImage });
                }
                // The same rule applies to a local file folder.
                if (row.StrN("fileLocal") is { } localFile)
                {
                    if (twin.StrN("fileLocal") is null)
                        db.Execute("UPDATE item SET fileLocal = ? WHERE id = ?", localFile, twinId);
                    else RemoveFileDirs(new[] { FirstSegment(localFile) });
                }
                db.Execute("DELETE FROM item WHERE id = ?", row.Str("id"));
                dropped += 1;
            }
            return dropped;
        });
        if (dropped > 0) PostChange();
        return dropped;
    }

    // MARK: - Blob backfill

    /// <summary>
    /// Saves the full image a fetch brought, named by item id. The ordering
    /// inside matters: the file goes to disk, and only then does the row
    /// point at it, so a reader can race the fetch without ever seeing a
    /// row whose image is missing.
    /// </summary>
    internal string SaveDownloadedImage(string id, byte[] data, ImageFormat format)
    {
        // The image is named after the item id, so a repeated download overwrites the same file.
        string name = id + "." + format.FileExtension();
        string path = System.IO.Path.Combine(ImagesDirectory, name);
        WriteFileAtomically(path, data);
        // The row points at the file only after it is on disk. The update also resets the failure
        // count and retry time.
        bool stored = Write(db => db.Execute(
            "UPDATE item SET imageFile = ?, blobFailures = 0, blobRetryAt = NULL WHERE id = ? AND state != 'pendingDelete'",
            name, id) > 0);
        // A missing or tombstoned row deletes the saved file and throws.
        if (!stored)
        {
            RemoveImageFiles(new[] { name });
            throw new ItemNotFoundException(id);
        }
        PostChange();
        return path;
    }

    /// <summary>
    /// Records that the server has no image for a row. Guarded: an image
    /// saved since the last look wins, because its file is real.
    /// </summary>
    internal void MarkBlobMissing(string id)
    {
        Write(db =>
        {
            // Checked inside the write, so a file saved meanwhile keeps the row's image.
            string? file = db.ScalarString("SELECT imageFile FROM item WHERE id = ?", id);
            if (file != null && System.IO.File.Exists(System.IO.Path.Combine(ImagesDirectory, file))) return;
            db.Execute("UPDATE item SET hasBlob = 0, imageFile = NULL WHERE id = ?", id);
        });
        PostChange();
    }

    /// <summary>Unsent images with a blob whose local file is missing.</summary>
    internal IReadOnlyList<string> ImagesAwaitingBlob() =>
        Read(db => db.Rows(
            "SELECT id, imageFile FROM item\n"
                + "WHERE kind = 'image' AND hasBlob = 1 AND state = 'pendingCreate'\n"
                + "ORDER BY opSeq ASC")
            .Where(row => row.StrN("imageFile") is not { } file
                || !System.IO.File.Exists(System.IO.Path.Combine(ImagesDirectory, file)))
            .Select(row => row.Str("id")!).ToList());

    /// <summary>
    /// Prefers blobSize; otherwise it uses imageBytes plus a fixed 28. Null when the row is missing
    /// or both values are null.
    /// </summary>
    internal long? ExpectedBlobSize(string id) =>
        Read(db => db.ScalarLong("SELECT COALESCE(blobSize, imageBytes + 28) FROM item WHERE id = ?", id));

    /// <summary>
    /// The next images worth asking the server for: items the store has
    /// announced with a blob, are holding no file of their own, are not
    /// waiting to be deleted, and were not given up on — most recent first,
    /// `limit` at a time.
    /// </summary>
    internal IReadOnlyList<string> ImagesNeedingDownload(int limit = 50, long? nowMs = null,
        bool ignoreBackoff = false)
        => Read(db => db.Strings(
            "SELECT id FROM item WHERE kind = 'image' AND hasBlob = 1 AND imageFile IS NULL\n"
            + "  AND state IN ('synced', 'pendingPatch') AND blobFailures < ?\n"
            + "  AND (? OR blobRetryAt IS NULL OR blobRetryAt <= ?)\n"
            + "ORDER BY sortAt DESC LIMIT ?",
            MaxImageDownloadFailures, ignoreBackoff, nowMs ?? NowMs(), limit));

    // Try a few times, then stop knocking: the thumbnail keeps the
    // card showing. Pinned to the same store clock as the retry time.
    internal void MarkImageDownloadFailed(string id, long? nowMs = null)
    {
        // Raises the failure count and reads it back. At MaxImageDownloadFailures it gives up by
        // clearing hasBlob, but only if no file arrived meanwhile. Otherwise it sets the next
        // retry time from ImageRetryDelay. For example, a third failure waits one hour.
        long now = nowMs ?? NowMs();
        int failures = Write(db =>
        {
            db.Execute("UPDATE item SET blobFailures = blobFailures + 1 WHERE id = ?", id);
            int failures = (int)(db.ScalarLong("SELECT blobFailures FROM item WHERE id = ?", id) ?? 0);
            if (failures >= MaxImageDownloadFailures)
                db.Execute("UPDATE item SET hasBlob = 0, blobRetryAt = NULL WHERE id = ? AND imageFile IS NULL", id);
            else
                db.Execute("UPDATE item SET blobRetryAt = ? WHERE id = ?",
                    now + (long)ImageRetryDelay(failures).TotalMilliseconds, id);
            return failures;
        });
        // Logged after the commit, using the failure count that the write read back.
        CoreLog.Info(failures >= MaxImageDownloadFailures
            ? $"image {id}: gave up after {failures} failed downloads (thumbnail only)"
            : $"image {id}: download failed ({failures}), next try in {ImageRetryDelay(failures)}");
        PostChange();
    }

    /// <summary>
    /// Pause before asking again after a failed download; the attempt
    /// count is the number of failures so far.
    /// </summary>
    internal static TimeSpan ImageRetryDelay(int failures) => failures switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(10),
        3 => TimeSpan.FromHours(1),
        _ => TimeSpan.FromHours(6),
    };

    /// <summary>How many times one image is asked for before giving up.</summary>
    public const int MaxImageDownloadFailures = 5;
}
