/*
 * Holds one device's pin ordering and lock ledger as a value-compared record, and wraps it in a
 * JSON settings envelope that is read and written as UTF-8. Arrange turns a newest-first list into
 * display order. It first applies the custom rank from Order, then drops locked items into their
 * recorded slots and fills the remaining gaps. Moving and Locking return new records from a drag
 * or a lock toggle and finish through Pruned, which trims both collections to the items on screen
 * and to their caps. SyncedPrefs keeps the whole received JSON object and replaces only the "v",
 * "pins" and "updatedAt" members when it writes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bowerbird.Core;

/// <summary>
/// One device's pin configuration.
/// </summary>
public sealed record PinPrefs
{
    /// <summary>Custom arrangement cap.</summary>
    public const int MaxOrder = 2000;

    /// <summary>Locked-pin cap.</summary>
    public const int MaxLocked = 500;

    /// <summary>
    /// The baseline that IsDefault compares against, with a Recent sort, an empty Order and an
    /// empty Locked.
    /// </summary>
    public static readonly PinPrefs Defaults = new(PinSort.Recent, [], new Dictionary<string, int>());

    /// <summary>
    /// Backing fields shared by the constructor and the init accessors, so that `with` expressions
    /// and positional construction set the same storage.
    /// </summary>
    private readonly PinSort sort;
    private readonly IReadOnlyList<string> order;
    private readonly IReadOnlyDictionary<string, int> locked;

    public PinPrefs(PinSort Sort, IReadOnlyList<string> Order, IReadOnlyDictionary<string, int> Locked)
    {
        this.sort = Sort;
        this.order = Order;
        this.locked = Locked;
    }

    public PinSort Sort { get => this.sort; init => this.sort = value; }

    public IReadOnlyList<string> Order { get => this.order; init => this.order = value; }

    /// <summary>
    /// Pinned item → preferred slot.
    /// </summary>
    public IReadOnlyDictionary<string, int> Locked { get => this.locked; init => this.locked = value; }

    /// <summary>
    /// Goes through the custom Equals, so any instance with a Recent sort and empty collections
    /// counts as default, whatever collection objects it holds.
    /// </summary>
    public bool IsDefault => Equals(Defaults);

    /// <summary>
    /// Compares contents rather than references. Order must match element by element in sequence,
    /// while Locked must hold the same key/slot pairs in any order.
    /// </summary>
    public bool Equals(PinPrefs? other) => other is not null
        && Sort == other.Sort
        && Order.SequenceEqual(other.Order)
        && Locked.Count == other.Locked.Count
        && Locked.All(kv => other.Locked.TryGetValue(kv.Key, out var b) && b == kv.Value);

    /// <summary>
    /// Hashes only the sort and the two counts, which every pair of Equals-equal records shares, so
    /// equal records always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Sort, Order.Count, Locked.Count);

    /// <summary>
    /// The display order: locked pins in their slots; in a <see cref="PinSort.Custom"/> sort,
    /// the unranked pins first and the <see cref="Order"/>-ranked pins after them in rank
    /// order; input order for the rest.
    /// </summary>
    public IReadOnlyList<T> Arrange<T>(IReadOnlyList<T> newestFirst, Func<T, string> id)
    {
        // An empty input comes back as the same list instance.
        if (newestFirst.Count == 0) return newestFirst;

        var ranked = newestFirst;
        // A Custom sort with an empty Order leaves the input order untouched.
        if (Sort == PinSort.Custom && Order.Count > 0)
        {
            var rank = new Dictionary<string, int>();
            // TryAdd keeps the first position of an id listed twice in Order.
            for (var i = 0; i < Order.Count; i++) rank.TryAdd(Order[i], i);

            var unranked = newestFirst.Where(x => !rank.ContainsKey(id(x)));
            var byRank = newestFirst.Where(x => rank.ContainsKey(id(x))).OrderBy(x => rank[id(x)]);
            // Example: newestFirst [A,B,C,D] with Order [D,B] gives the unranked A,C in input
            // order, followed by D,B by rank, so the result is [A,C,D,B].
            ranked = unranked.Concat(byRank).ToList();
        }

        if (Locked.Count == 0) return ranked;

        var count = ranked.Count;
        var result = new T[count];
        var placed = new bool[count];

        var lockedEntries = new List<(int Slot, int Order, T Item)>();
        var free = new List<T>();
        for (var index = 0; index < count; index++)
        {
            var item = ranked[index];
            if (Locked.TryGetValue(id(item), out var slot))
            {
                // An out-of-range slot is clamped, so slot 9 among 4 items becomes 3 and -2
                // becomes 0. The arranged index is kept as the tie-breaker.
                lockedEntries.Add((Math.Clamp(slot, 0, count - 1), index, item));
            }
            else
            {
                free.Add(item);
            }
        }

        // Lower slots are placed first, and a tie goes to the item that came earlier in the ranked
        // list.
        foreach (var entry in lockedEntries.OrderBy(e => e.Slot).ThenBy(e => e.Order))
        {
            var target = entry.Slot;
            while (target < count && placed[target]) target++;
            // When every slot from the wanted one to the end is taken, the search runs backward
            // instead. A free slot always exists because there are never more locked items than
            // slots. Example: with 3 items and two locks on slot 2, the second lands in slot 1.
            if (target == count)
            {
                target = entry.Slot;
                while (target >= 0 && placed[target]) target--;
            }

            result[target] = entry.Item;
            placed[target] = true;
        }

        // The unfilled slots number exactly free.Count, so the unlocked items fill the gaps in
        // their ranked order.
        var next = 0;
        for (var index = 0; index < count; index++)
        {
            if (!placed[index]) result[index] = free[next++];
        }

        return result;
    }

    /// <summary>
    /// The arrangement and ledger after <paramref name="itemId"/> is dragged to
    /// <paramref name="slot"/>.
    /// </summary>
    /// <remarks>
    /// Its ledger entry, if any, follows it. Ignores an item that is not among
    /// <paramref name="shown"/>.
    /// </remarks>
    public PinPrefs Moving(string itemId, int slot, IReadOnlyList<string> shown)
    {
        var from = IndexOf(shown, itemId);
        // An id missing from shown leaves this instance unchanged.
        if (from < 0) return this;

        var arranged = shown.ToList();
        arranged.RemoveAt(from);
        // The slot is clamped against the list after removal, so any slot past the end appends the
        // item.
        var dest = Math.Clamp(slot, 0, arranged.Count);
        arranged.Insert(dest, itemId);

        var lockedList = new Dictionary<string, int>(Locked);
        // Only an item that was already locked has its ledger slot moved, and it moves to where it
        // was dropped. Unlocked items stay unlocked.
        if (lockedList.ContainsKey(itemId)) lockedList[itemId] = dest;

        // Any drag switches to the Custom sort with the full shown list as Order. Pruning to shown
        // then removes entries for items no longer displayed.
        return new PinPrefs(PinSort.Custom, arranged, lockedList).Pruned(shown.ToHashSet());
    }

    /// <summary>
    /// The arrangement and ledger after toggling <paramref name="itemId"/>'s pinned position.
    /// </summary>
    /// <remarks>
    /// Pinning records the slot the item occupies now; unpinning forgets it. Either way the
    /// ledger is pruned to the pins actually on screen, so it never grows stale.
    /// </remarks>
    public PinPrefs Locking(string itemId, bool isLocked, IReadOnlyList<string> shown)
    {
        var lockedList = new Dictionary<string, int>(Locked);
        if (isLocked)
        {
            var at = IndexOf(shown, itemId);
            // An item that is not on screen cannot be locked, so the record is returned unchanged.
            if (at < 0) return this;
            // Records the item's current on-screen index. Locking it again overwrites the earlier
            // slot.
            lockedList[itemId] = at;
        }
        else
        {
            // Removing an id that was never locked does nothing.
            lockedList.Remove(itemId);
        }

        return (this with { Locked = lockedList }).Pruned(shown.ToHashSet());
    }

    /// <summary>
    /// Drops entries for items that are not pinned, and caps both collections at their
    /// synced bounds.
    /// </summary>
    public PinPrefs Pruned(IReadOnlySet<string> pinned)
    {
        // Sorting by slot before Take means that when over MaxLocked, the lowest slots survive.
        var lockedList = Locked
            .Where(kv => pinned.Contains(kv.Key))
            .OrderBy(kv => kv.Value)
            .Take(MaxLocked)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        // Keeps the rank order of the surviving ids and caps it at MaxOrder.
        var orderList = Order.Where(pinned.Contains).Take(MaxOrder).ToList();

        return new PinPrefs(Sort, orderList, lockedList);
    }

    private static int IndexOf(IReadOnlyList<string> list, string value)
    {
        // Uses ordinal string equality and returns the first match.
        for (var i = 0; i < list.Count; i++) if (list[i] == value) return i;
        return -1;
    }
}

/// <summary>
/// The full envelope of one device's synced settings.
/// </summary>
/// <remarks>
/// Pins are the only setting this client edits, but unknown top-level keys survive a round
/// trip since another platform may write fields this one does not know yet. Kept as a
/// <see cref="JsonObject"/> rather than a typed snapshot.
/// </remarks>
public sealed class SyncedPrefs
{
    /// <summary>
    /// The whole object as received. WithPins passes the same instance to the new envelope, and
    /// Json works on a deep clone, so this object is never changed by writing.
    /// </summary>
    private readonly JsonObject _raw;

    public PinPrefs Pins { get; }

    /// <summary>
    /// A fresh envelope starts with only "v" set to 1.
    /// </summary>
    public SyncedPrefs(PinPrefs? pins = null) : this(
        new JsonObject { ["v"] = 1 },
        pins ?? PinPrefs.Defaults)
    {
    }

    private SyncedPrefs(JsonObject raw, PinPrefs pins)
    {
        this._raw = raw;
        this.Pins = pins;
    }

    public SyncedPrefs WithPins(PinPrefs pins) => new(this._raw, pins);

    /// <summary>
    /// UTF-8 JSON, preserving any other top-level members as received.
    /// </summary>
    public byte[] Json(long? nowMs = null)
    {
        // Cloning lets repeated calls, and envelopes that share _raw, each start from the received
        // members.
        var root = (JsonObject)this._raw.DeepClone();
        // Always written as 1, even when the received document held some other value.
        root["v"] = 1;

        var locked = new JsonObject();
        // Locked is written as an object that maps each id to its slot number.
        foreach (var (itemId, slot) in Pins.Locked) locked[itemId] = slot;

        root["pins"] = new JsonObject
        {
            ["sort"] = PinSortText.Wire(Pins.Sort),
            ["order"] = new JsonArray(Pins.Order.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
            ["locked"] = locked,
        };

        // The caller can fix the timestamp in milliseconds. Otherwise the current UTC time is
        // used.
        root["updatedAt"] = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        return Encoding.UTF8.GetBytes(root.ToJsonString());
    }

    /// <summary>
    /// The envelope a peer device wrote, or <c>null</c> when the text is not a JSON
    /// object at all.
    /// </summary>
    /// <remarks>
    /// A missing <c>pins</c> object is not a parse failure: it yields an envelope that
    /// writes defaults. An unknown <c>sort</c> falls back to the default value.
    /// </remarks>
    public static SyncedPrefs? Parse(ReadOnlySpan<byte> json)
    {
        JsonObject? root;
        try
        {
            // Malformed text raises JsonException. Valid JSON that is not an object, such as an
            // array or a string, becomes null through the `as` cast.
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }

        if (root is null) return null;

        // A missing or non-object "pins" still keeps every other member of root.
        if (root["pins"] is not JsonObject pins)
        {
            return new SyncedPrefs(root, PinPrefs.Defaults);
        }

        // A missing, non-string or unrecognised sort gives the zero value of PinSort.
        var sort = PinSortText.Parse(StringOf(pins["sort"])).GetValueOrDefault();

        // Non-string entries are dropped before the MaxOrder cap is applied, so the cap counts
        // only valid ids.
        var order = pins["order"] is JsonArray array
            ? array.Select(StringOf).OfType<string>().Take(PinPrefs.MaxOrder).ToList()
            : [];

        var locked = new Dictionary<string, int>();
        if (pins["locked"] is JsonObject lockedNode)
        {
            // The cap is taken over members in document order before validation, so invalid
            // entries still use up part of the MaxLocked allowance.
            foreach (var (itemId, node) in lockedNode.Take(PinPrefs.MaxLocked))
            {
                if (node is not JsonValue value) continue;
                if (value.GetValueKind() != System.Text.Json.JsonValueKind.Number) continue;
                if (!value.TryGetValue<double>(out var asDouble)) continue;
                // Only whole numbers from 0 through 99,999 are accepted. For example, 3.0 becomes
                // 3, while 2.5, -1 and 100000 are skipped.
                if (asDouble < 0 || asDouble >= 100_000 || asDouble != Math.Floor(asDouble)) continue;
                locked[itemId] = (int)asDouble;
            }
        }

        return new SyncedPrefs(root, new PinPrefs(sort, order, locked));
    }

    /// <summary>
    /// Returns null for missing nodes, numbers, booleans, objects and arrays, so that callers can
    /// treat them alike.
    /// </summary>
    private static string? StringOf(JsonNode? node) =>
        node is JsonValue { } value && value.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? value.GetValue<string>()
            : null;
}
