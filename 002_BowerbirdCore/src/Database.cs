/*
 * Wraps one SQLite connection with helpers that rewrite '?' placeholders into numbered named
 * parameters, enlist whatever transaction is set, and copy every result row into a dictionary
 * keyed by column name. Row then turns those raw values into typed results, so callers pass plain
 * arguments and read typed columns. Execute records its affected-row count in Changes. The query
 * helpers read all rows eagerly, so each reader is closed before they return.
 */
using Microsoft.Data.Sqlite;

namespace Bowerbird.Core
{
    /// <summary>Typed view over one result row. SQLite hands back the catalogue's values
    /// as long/string/bool(as 0/1)/byte[], and this is the single place that shape is interpreted,
    /// so the rest of the core stays typed.</summary>
    internal sealed class Row
    {
        /// <summary>
        /// Keyed ordinally by the column name the reader reports; if two columns share a name, the
        /// later column's value wins.
        /// </summary>
        private readonly Dictionary<string, object?> _values;

        public Row(Dictionary<string, object?> values, object? first)
        {
            _values = values;
            First = first;
        }

        /// <summary>The value of the first selected column.</summary>
        public object? First { get; }

        /// <summary>
        /// An unknown column name and an SQL NULL both read as null here.
        /// </summary>
        public object? this[string name] => _values.GetValueOrDefault(name);

        /// <summary>
        /// A value that isn't text fails the cast, whereas StrN yields null for it.
        /// </summary>
        public string Str(string name) => (string)this[name]!;
        public string? StrN(string name) => this[name] as string;
        /// <summary>
        /// A null or missing column reads as 0, so Bool also treats NULL as false.
        /// </summary>
        public long Long(string name) => Convert.ToInt64(this[name] ?? 0L);
        public long? LongN(string name) => this[name] is null ? null : Convert.ToInt64(this[name]);
        public int? IntN(string name) => this[name] is null ? null : Convert.ToInt32(this[name]);
        /// <summary>
        /// Any non-zero integer is true, so 2 reads as true; bool arguments are stored as 1 or 0.
        /// </summary>
        public bool Bool(string name) => Long(name) != 0;
        public bool? BoolN(string name) => this[name] is null ? null : Convert.ToInt64(this[name]) != 0;
        public byte[]? Bytes(string name) => this[name] as byte[];
    }

    internal sealed class Db(SqliteConnection connection)
    {
        private readonly SqliteConnection _db = connection;

        /// <summary>The transaction in progress, if any. Commands made through
        /// <see cref="Command"/> enlist it.</summary>
        public SqliteTransaction? Transaction { get; set; }

        /// <summary>
        /// Only Execute updates this, so after Scalar or Rows it still holds the last Execute
        /// count.
        /// </summary>
        public int Changes { get; private set; }

        /// <summary>
        /// Each '?' in the SQL text becomes $p0, $p1 and so on in order, bound to the argument at
        /// the same index.
        /// </summary>
        private SqliteCommand Command(string sql, object?[] args)
        {
            var command = _db.CreateCommand();
            command.Transaction = Transaction;
            var builder = new System.Text.StringBuilder(sql.Length + 16);
            var index = 0;
            foreach (var character in sql)
            {
                if (character != '?') { builder.Append(character); continue; }
                var name = "$p" + index;
                builder.Append(name);
                // A missing argument is bound as null so the loop can finish, and the count check
                // below then reports the mismatch.
                var argument = index < args.Length ? args[index] : null;
                // A bool becomes 1L or 0L and a null becomes DBNull, so SQLite receives an integer
                // or NULL.
                command.Parameters.AddWithValue(name, argument is bool b ? (b ? 1L : 0L) : (argument ?? DBNull.Value));
                index++;
            }
            // Catches too few and too many arguments alike: 3 placeholders with 2 arguments
            // throws, and so do 2 placeholders with 3 arguments.
            if (index != args.Length) throw new ArgumentException($"SQL has {index} placeholders but {args.Length} arguments.");
            command.CommandText = builder.ToString();
            return command;
        }

        public int Execute(string sql, params object?[] args)
        {
            using var command = Command(sql, args);
            Changes = command.ExecuteNonQuery();
            return Changes;
        }

        public object? Scalar(string sql, params object?[] args)
        {
            using var command = Command(sql, args);
            var value = command.ExecuteScalar();
            // A NULL column comes back as DBNull and becomes null; an empty result also gives
            // null.
            return value is DBNull ? null : value;
        }

        public long? ScalarLong(string sql, params object?[] args)
        {
            var value = Scalar(sql, args);
            // A NULL value or no row gives null; anything else is converted to long.
            return value is null ? null : Convert.ToInt64(value);
        }

        /// <summary>
        /// A value that isn't text, such as a number, gives null rather than its string form.
        /// </summary>
        public string? ScalarString(string sql, params object?[] args) => Scalar(sql, args) as string;

        public List<Row> Rows(string sql, params object?[] args)
        {
            using var command = Command(sql, args);
            using var reader = command.ExecuteReader();
            var rows = new List<Row>();
            while (reader.Read())
            {
                var values = new Dictionary<string, object?>(reader.FieldCount, StringComparer.Ordinal);
                object? first = null;
                for (var index = 0; index < reader.FieldCount; index++)
                {
                    var value = reader.IsDBNull(index) ? null : reader.GetValue(index);
                    // The first column is kept apart so that First and Strings can read it without
                    // knowing its name.
                    if (index == 0) first = value;
                    values[reader.GetName(index)] = value;
                }
                rows.Add(new Row(values, first));
            }
            return rows;
        }

        /// <summary>
        /// Reads every row before taking the first, so only a LIMIT in the SQL avoids reading the
        /// rest.
        /// </summary>
        public Row? Row(string sql, params object?[] args) => Rows(sql, args).FirstOrDefault();

        /// <summary>
        /// First-column values that are NULL or not text are dropped rather than converted, so the
        /// list can be shorter than the row count.
        /// </summary>
        public List<string> Strings(string sql, params object?[] args) =>
            Rows(sql, args).Select(r => r.First as string).OfType<string>().ToList();
    }
}
