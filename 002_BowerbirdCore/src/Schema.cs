/*
 * Brings the item database up to schema version 4 by reading SQLite's user_version once and then
 * running each later step in order. Every step uses IF NOT EXISTS or checks for existing columns,
 * and writes its version marker only after its work, so a step repeated after an interruption does
 * not fail on what it already made. Version 3 adds a search table, kept in step with a contentless
 * trigram FTS5 index by triggers, and strips thumbnails from meta; version 4 copies app badges out
 * of meta.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bowerbird.Core;

/// <summary>
/// Migrations. <c>user_version</c> is the schema version, so a database this app has never
/// seen gets every statement from version 1 on, and one from before the last migration gets
/// only what it is missing.
/// </summary>
internal static class Schema
{
	public const int Version = 4;

	public static void Migrate(Db db)
	{
		// A new, empty database reports 0. The value is read only once, so after CreateVersion1
		// the later checks still see 0 and steps 2, 3 and 4 all run; a version-2 database runs
		// only steps 3 and 4.
		long version = db.ScalarLong("PRAGMA user_version") ?? 0;
		if (version < 1) CreateVersion1(db);
		if (version < 2)
		{
			AddMissingColumns(db,
				"fileName TEXT", "fileMime TEXT", "fileBytes INTEGER",
				"fileChunkSize INTEGER", "fileChunks INTEGER", "fileLocal TEXT");
			db.Execute("PRAGMA user_version = 2");
		}
		if (version < 3) MigrateToVersion3(db);
		if (version < 4)
		{
			db.Execute("CREATE TABLE IF NOT EXISTS appBadge (appId TEXT PRIMARY KEY NOT NULL, icon BLOB NOT NULL, color TEXT NOT NULL)");
			BackfillAppBadges(db);
			db.Execute("PRAGMA user_version = 4");
		}
	}

	/// <summary>
	/// Copies every badge <see cref="ItemMeta.Decode"/> reads from a row's meta — the
	/// <c>otherBadges</c> map and the row's own app badge — into the <c>appBadge</c> table.
	/// Rows whose meta does not decode are skipped.
	/// </summary>
	private static void BackfillAppBadges(Db db)
	{
		// Keyset paging: -1 starts below every rowid, and each page of 200 resumes after the last
		// rowid seen.
		long after = -1;
		for (;;)
		{
			List<Row> rows = db.Rows(
				"SELECT rowid, meta FROM item WHERE meta IS NOT NULL AND rowid > ? ORDER BY rowid LIMIT 200",
				[after]);
			if (rows.Count == 0) break;
			foreach (Row row in rows)
			{
				// The cursor advances before any skip, so a row with missing or undecodable meta
				// cannot make the loop fetch the same page forever.
				after = row.Long("rowid");
				byte[]? raw = row.Bytes("meta");
				if (raw is null) continue;
				ItemMeta meta;
				try { meta = ItemMeta.Decode(raw); }
				catch (JsonException) { continue; }
				foreach (var (badgeApp, otherBadge) in meta.OtherBadges)
					LocalStore.SaveBadge(db, badgeApp, otherBadge);
				if (meta.AppId is { } appId && meta.Badge is { } badge)
					LocalStore.SaveBadge(db, appId, badge);
			}
		}
	}

	private static void AddMissingColumns(Db db, params string[] columns)
	{
		// Column names come from table_info and are compared without case against each
		// definition's first word, so "fileName TEXT" is skipped when fileName already exists,
		// since SQLite rejects adding a duplicate column.
		var existing = (from Row row in db.Rows("PRAGMA table_info(item)") select row.Str("name")!).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (string column in columns)
			if (!existing.Contains(column.Split(' ')[0]))
				db.Execute("ALTER TABLE item ADD COLUMN " + column);
	}

	/// <summary>
	/// The search index comes out of the body columns a row already has, read in rowid order
	/// a page at a time.
	/// </summary>
	private static void MigrateToVersion3(Db db)
	{
		AddMissingColumns(db, "blobFailures INTEGER NOT NULL DEFAULT 0", "blobRetryAt INTEGER");

		// n becomes the FTS rowid of the key; the partial index below covers only rows whose tail
		// is 1.
		db.Execute("CREATE TABLE IF NOT EXISTS item_search (n INTEGER PRIMARY KEY, id TEXT NOT NULL UNIQUE, key TEXT NOT NULL, tail INTEGER NOT NULL DEFAULT 0)");
		db.Execute("CREATE INDEX IF NOT EXISTS item_search_tails ON item_search(n) WHERE tail = 1");
		// Contentless means the FTS table keeps no copy of the key, only its trigram index, and
		// contentless_delete allows the DELETE by rowid that the triggers below issue.
		db.Execute("CREATE VIRTUAL TABLE IF NOT EXISTS item_search_fts USING fts5(key, content = '', contentless_delete = 1, tokenize = 'trigram')");
		// Only the first 4096 characters of a key are indexed; the full key stays in item_search.
		db.Execute($"""
			CREATE TRIGGER IF NOT EXISTS item_search_added AFTER INSERT ON item_search BEGIN
			  INSERT INTO item_search_fts (rowid, key) VALUES (new.n, substr(new.key, 1, {LocalStore.IndexedSearchLength}));
			END
			""");
		db.Execute("""
			CREATE TRIGGER IF NOT EXISTS item_search_removed AFTER DELETE ON item_search BEGIN
			  DELETE FROM item_search_fts WHERE rowid = old.n;
			END
			""");
		// An update removes the entry under the old n and inserts the new key under the new n,
		// which also covers a changed n.
		db.Execute($"""
			CREATE TRIGGER IF NOT EXISTS item_search_changed AFTER UPDATE ON item_search BEGIN
			  DELETE FROM item_search_fts WHERE rowid = old.n;
			  INSERT INTO item_search_fts (rowid, key) VALUES (new.n, substr(new.key, 1, {LocalStore.IndexedSearchLength}));
			END
			""");
		// A deleted item takes its search row with it.
		db.Execute("CREATE TRIGGER IF NOT EXISTS item_search_gone AFTER DELETE ON item BEGIN DELETE FROM item_search WHERE id = old.id; END");

		long after = -1;
		for (;;)
		{
			// Pages of 500 in rowid order; hasThumb comes back as 1 or 0.
			List<Row> batch = db.Rows("""
				SELECT rowid, id, kind, text, app, device, fileName, meta, state, thumb IS NOT NULL AS hasThumb
				FROM item WHERE rowid > ? ORDER BY rowid LIMIT 500
				""", [after]);
			if (batch.Count == 0) break;
			foreach (Row row in batch)
			{
				// Set first so that skipped rows still move the cursor.
				after = row.Long("rowid");
				// A pending delete never reaches a search, so it is not keyed.
				if (SyncStateText.Parse(row.StrN("state")) == SyncState.PendingDelete) continue;
				string id = row.Str("id");
				ItemKind kind = ImageFormatExtensions.ParseItemKind(row.StrN("kind"));
				string? fileName = row.StrN("fileName");
				// A name stored unsanitized may hold ".." or path separators.
				if (fileName is not null)
				{
					string safe = FileNames.Sanitize(fileName);
					if (safe != fileName)
					{
						db.Execute("UPDATE item SET fileName = ? WHERE id = ?", [safe, id]);
						fileName = safe;
					}
				}
				// A row without text is keyed by its file name, already sanitized above.
				LocalStore.SetSearchKey(db, id, SearchKey.Make(
					row.StrN("text") ?? fileName, row.StrN("app"), row.StrN("device") ?? ""));
				// The thumbnail no longer lives in meta; strip it where it is still there.
				if (row.Long("hasThumb") == 1 && row.Bytes("meta") is { } oldMeta)
				{
					byte[] newMeta = StoredMeta.WithoutThumb(oldMeta, kind);
					// WithoutThumb hands back the same array when there was nothing to strip, so a
					// reference check avoids rewriting unchanged meta.
					if (!ReferenceEquals(newMeta, oldMeta))
						db.Execute("UPDATE item SET meta = ? WHERE id = ?", [newMeta, id]);
				}
			}
		}

		// The keys now live in item_search, so the old column is emptied. The version marker
		// comes last, so an interrupted run sweeps the table again.
		db.Execute("UPDATE item SET searchKey = '' WHERE searchKey != ''");
		CreateVersion3Indexes(db);
		db.Execute("PRAGMA user_version = 3");
	}

	private static void CreateVersion3Indexes(Db db)
	{
		// item_list leads with sortAt and item_dedup with hash, the columns of the item_sortAt and
		// item_hash indexes dropped below, so lookups on those columns still have an index.
		db.Execute("CREATE INDEX IF NOT EXISTS item_list ON item(sortAt, id, state, kind, pinned, hash)");
		db.Execute("CREATE INDEX IF NOT EXISTS item_by_id ON item(id, sortAt, state, kind, pinned, hash)");
		db.Execute("CREATE INDEX IF NOT EXISTS item_dedup ON item(hash, kind, state, pinned, sortAt, id)");
		db.Execute("DROP INDEX IF EXISTS item_hash");
		db.Execute("DROP INDEX IF EXISTS item_sortAt");
	}

	private static void CreateVersion1(Db db)
	{
		// IF NOT EXISTS keeps an existing item table as it is when user_version was never set.
		db.Execute("""
			CREATE TABLE IF NOT EXISTS item (
			  id TEXT PRIMARY KEY NOT NULL,
			  kind TEXT NOT NULL,
			  text TEXT,
			  device TEXT NOT NULL DEFAULT '',
			  platform TEXT NOT NULL DEFAULT '',
			  app TEXT,
			  appId TEXT,
			  copiedAt INTEGER NOT NULL,
			  hash TEXT NOT NULL,
			  imageFormat TEXT,
			  imageWidth INTEGER,
			  imageHeight INTEGER,
			  imageBytes INTEGER,
			  thumb BLOB,
			  imageFile TEXT,
			  hasBlob INTEGER NOT NULL DEFAULT 0,
			  blobSize INTEGER,
			  pinned INTEGER NOT NULL DEFAULT 0,
			  sortAt INTEGER NOT NULL,
			  seq INTEGER,
			  state TEXT NOT NULL,
			  pendingPinned INTEGER,
			  pendingTouch INTEGER NOT NULL DEFAULT 0,
			  opSeq INTEGER NOT NULL DEFAULT 0,
			  isRemote INTEGER NOT NULL DEFAULT 0,
			  meta BLOB,
			  searchKey TEXT NOT NULL DEFAULT ''
			)
			""");
		db.Execute("CREATE INDEX IF NOT EXISTS item_hash ON item(hash)");
		db.Execute("CREATE INDEX IF NOT EXISTS item_sortAt ON item(sortAt)");
		db.Execute("CREATE INDEX IF NOT EXISTS item_state_opSeq ON item(state, opSeq)");
		db.Execute("CREATE TABLE IF NOT EXISTS setting (key TEXT PRIMARY KEY NOT NULL, value TEXT)");
		db.Execute("PRAGMA user_version = 1");
	}
}
