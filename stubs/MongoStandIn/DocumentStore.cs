// Stand-in for a MongoDB server used by QuaroDor, since no MongoDB server can be had on these machines: the documents.
using System.Globalization;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

/// <summary>An error answered to the client as {ok: 0, errmsg, code, codeName} (or as a write error).</summary>
internal sealed class CommandException(int code, string codeName, string message) : Exception(message)
{
    public int Code { get; } = code;
    public string CodeName { get; } = codeName;
}

/// <summary>A change stream's place in the change log and what it asked for.</summary>
internal sealed class ChangeStream
{
    public required string Db { get; init; }
    public string? Collection { get; init; }              // null: every collection of Db
    public required List<BsonDocument> Matches { get; init; }
    public bool UpdateLookup { get; init; }
    public ulong Position { get; set; }                   // cluster time of the last event looked at
}

/// <summary>
/// The documents, one list per database and collection, kept in &lt;folder&gt;/&lt;db&gt;/&lt;collection&gt;.json
/// (a JSON array in relaxed Extended JSON), read at start and rewritten on every change; and the change log
/// (events since start) that change streams read. One lock guards it all.
/// </summary>
internal sealed class DocumentStore
{
    private const int MaxLoggedEvents = 100_000;
    private static readonly JsonWriterSettings JsonSettings = new() { OutputMode = JsonOutputMode.RelaxedExtendedJson, Indent = true };

    private readonly string _folder;
    private readonly object _sync = new();
    private readonly Dictionary<(string Db, string Coll), List<BsonDocument>> _collections = new();
    private readonly List<(ulong Ts, string Db, string Coll, BsonDocument Event)> _events = new();
    private ulong _lastTs;

    public DocumentStore(string folder)
    {
        _folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(_folder);
        foreach (var dbDir in Directory.GetDirectories(_folder))
        foreach (var file in Directory.GetFiles(dbDir, "*.json"))
        {
            var key = (Path.GetFileName(dbDir), Path.GetFileNameWithoutExtension(file));
            var text = File.ReadAllText(file);
            var docs = string.IsNullOrWhiteSpace(text) ? new BsonArray() : BsonSerializer.Deserialize<BsonArray>(text);
            var list = docs.Select(d => d.AsBsonDocument).ToList();
            _collections[key] = list;
            if (list.Any(d => !d.Contains("_id")))
            {
                foreach (var d in list) EnsureIdFirst(d, null);
                Save(key);
            }
        }
    }

    // ---- reads -------------------------------------------------------------------------------------------

    public List<BsonDocument> Find(string db, string coll, BsonDocument filter, long limit)
    {
        lock (_sync)
        {
            if (!_collections.TryGetValue((db, coll), out var list)) return new();
            var found = list.Where(d => Matches(d, filter));
            if (limit > 0) found = found.Take((int)Math.Min(limit, int.MaxValue));
            return found.Select(d => d.DeepClone().AsBsonDocument).ToList();
        }
    }

    // ---- writes (each returns what the reply needs; a CommandException is that statement's write error) ----

    public void Insert(string db, string coll, BsonDocument doc)
    {
        lock (_sync)
        {
            var key = Key(db, coll);
            var list = Collection(key);
            doc = doc.DeepClone().AsBsonDocument;
            EnsureIdFirst(doc, null);
            if (list.Any(d => Same(d["_id"], doc["_id"])))
                throw new CommandException(11000, "DuplicateKey", $"E11000 duplicate key error collection: {db}.{coll} index: _id_ dup key: {{ _id: {doc["_id"]} }}");
            list.Add(doc);
            Log(key, "insert", doc["_id"], doc, null);
            Save(key);
        }
    }

    /// <returns>(matched, modified, upserted _id or null)</returns>
    public (int N, int Modified, BsonValue? Upserted) Update(string db, string coll, BsonDocument query, BsonValue update, bool upsert, bool multi)
    {
        if (update is not BsonDocument u) throw new CommandException(2, "BadValue", "MongoStandIn does not support pipeline updates");
        var isOperator = u.ElementCount > 0 && u.GetElement(0).Name.StartsWith('$');
        if (isOperator && u.Names.Any(n => n != "$set"))
            throw new CommandException(9, "FailedToParse", $"MongoStandIn supports only $set, not {string.Join(", ", u.Names.Where(n => n != "$set"))}");
        if (!isOperator && u.Names.Any(n => n.StartsWith('$')))
            throw new CommandException(9, "FailedToParse", "a replacement document may not hold $-operators");
        if (!isOperator && multi) throw new CommandException(9, "FailedToParse", "multi update is not supported for replacement-style update");
        var set = isOperator ? u["$set"].AsBsonDocument : null;

        lock (_sync)
        {
            var key = Key(db, coll);
            var list = _collections.GetValueOrDefault(key) ?? new List<BsonDocument>();
            var matched = list.Where(d => Matches(d, query)).Take(multi ? int.MaxValue : 1).ToList();
            var modified = 0;
            BsonValue? upserted = null;
            try
            {
                foreach (var old in matched)
                {
                    BsonDocument next;
                    if (set != null)
                    {
                        next = old.DeepClone().AsBsonDocument;
                        foreach (var e in set) SetPath(next, e.Name, e.Value.DeepClone());
                    }
                    else
                    {
                        next = u.DeepClone().AsBsonDocument;
                        EnsureIdFirst(next, old["_id"]);
                    }
                    if (!Same(next["_id"], old["_id"]))
                        throw new CommandException(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
                    if (next.Equals(old)) continue;
                    list[list.IndexOf(old)] = next;
                    modified++;
                    if (set != null)
                        Log(key, "update", next["_id"], null, new BsonDocument
                        {
                            { "updatedFields", set.DeepClone() }, { "removedFields", new BsonArray() }, { "truncatedArrays", new BsonArray() },
                        });
                    else
                        Log(key, "replace", next["_id"], next, null);
                }

                if (matched.Count == 0 && upsert)
                {
                    BsonDocument doc;
                    if (set != null)
                    {
                        doc = new BsonDocument();
                        foreach (var e in query)
                        {
                            if (e.Name.StartsWith('$')) continue;
                            if (e.Value is BsonDocument c && c.ElementCount > 0 && c.GetElement(0).Name.StartsWith('$'))
                            {
                                if (c.TryGetValue("$eq", out var eq)) SetPath(doc, e.Name, eq.DeepClone());
                            }
                            else SetPath(doc, e.Name, e.Value.DeepClone());
                        }
                        foreach (var e in set) SetPath(doc, e.Name, e.Value.DeepClone());
                        EnsureIdFirst(doc, null);
                    }
                    else
                    {
                        doc = u.DeepClone().AsBsonDocument;
                        var queryId = query.GetValue("_id", BsonNull.Value);
                        EnsureIdFirst(doc, queryId is BsonDocument or BsonNull ? null : queryId);
                    }
                    if (list.Any(d => Same(d["_id"], doc["_id"])))
                        throw new CommandException(11000, "DuplicateKey", $"E11000 duplicate key error collection: {db}.{coll} index: _id_ dup key: {{ _id: {doc["_id"]} }}");
                    Collection(key).Add(doc);
                    upserted = doc["_id"];
                    Log(key, "insert", doc["_id"], doc, null);
                }
            }
            finally
            {
                if (modified > 0 || upserted != null) Save(key);
            }
            return (matched.Count + (upserted != null ? 1 : 0), modified, upserted);
        }
    }

    public int Delete(string db, string coll, BsonDocument query, bool justOne)
    {
        lock (_sync)
        {
            var key = Key(db, coll);
            if (!_collections.TryGetValue(key, out var list)) return 0;
            var gone = list.Where(d => Matches(d, query)).Take(justOne ? 1 : int.MaxValue).ToList();
            foreach (var d in gone)
            {
                list.Remove(d);
                Log(key, "delete", d["_id"], null, null);
            }
            if (gone.Count > 0) Save(key);
            return gone.Count;
        }
    }

    // ---- change log ------------------------------------------------------------------------------------

    public static BsonDocument Token(ulong ts) => new("_data", ts.ToString("X16", CultureInfo.InvariantCulture));

    public static ulong ParseToken(BsonValue token) =>
        token is BsonDocument d && d.TryGetValue("_data", out var data) && data.IsString
        && ulong.TryParse(data.AsString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var ts)
            ? ts
            : throw new CommandException(260, "InvalidResumeToken", $"MongoStandIn cannot read resume token {token}");

    /// <summary>The cluster time of "now": every later event has a greater one, also after a restart.</summary>
    public ulong CurrentTs()
    {
        lock (_sync) return Math.Max(_lastTs, (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds() << 32);
    }

    /// <summary>
    /// Events after the stream's position that pass its $match stages, at most <paramref name="max"/>; waits up to
    /// <paramref name="wait"/> for one when there is none. Moves the stream's position past what it looked at.
    /// </summary>
    public List<BsonDocument> ReadEvents(ChangeStream stream, int max, TimeSpan wait)
    {
        var deadline = DateTime.UtcNow + wait;
        var batch = new List<BsonDocument>();
        lock (_sync)
        {
            while (true)
            {
                var reachedEnd = true;
                foreach (var (ts, db, coll, ev) in _events)
                {
                    if (ts <= stream.Position || db != stream.Db || (stream.Collection != null && coll != stream.Collection)) continue;
                    if (batch.Count >= max) { reachedEnd = false; break; }
                    stream.Position = ts;
                    var e = ev.DeepClone().AsBsonDocument;
                    if (stream.UpdateLookup && e["operationType"].AsString == "update")
                    {
                        var current = _collections.GetValueOrDefault((db, coll))?.FirstOrDefault(d => Same(d["_id"], e["documentKey"]["_id"]));
                        e["fullDocument"] = current?.DeepClone() ?? BsonNull.Value;
                    }
                    if (stream.Matches.All(m => Matches(e, m))) batch.Add(e);
                }
                if (reachedEnd) stream.Position = Math.Max(stream.Position, CurrentTs());
                var left = deadline - DateTime.UtcNow;
                if (batch.Count > 0 || max == 0 || left <= TimeSpan.Zero) return batch;
                Monitor.Wait(_sync, left);
            }
        }
    }

    private void Log((string Db, string Coll) key, string operationType, BsonValue id, BsonDocument? fullDocument, BsonDocument? updateDescription)
    {
        _lastTs = Math.Max(_lastTs + 1, ((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds() << 32) + 1);
        var ev = new BsonDocument
        {
            { "_id", Token(_lastTs) },
            { "operationType", operationType },
            { "clusterTime", new BsonTimestamp((long)_lastTs) },
            { "wallTime", DateTime.UtcNow },
            { "ns", new BsonDocument { { "db", key.Db }, { "coll", key.Coll } } },
            { "documentKey", new BsonDocument("_id", id.DeepClone()) },
        };
        if (fullDocument != null) ev["fullDocument"] = fullDocument.DeepClone();
        if (updateDescription != null) ev["updateDescription"] = updateDescription;
        _events.Add((_lastTs, key.Db, key.Coll, ev));
        if (_events.Count > MaxLoggedEvents) _events.RemoveRange(0, _events.Count - MaxLoggedEvents);
        Monitor.PulseAll(_sync);
    }

    // ---- files -----------------------------------------------------------------------------------------

    private static (string, string) Key(string db, string coll)
    {
        foreach (var name in new[] { db, coll })
            if (name.Length == 0 || name.IndexOfAny(['/', '\\', '\0']) >= 0 || name is "." or ".." || name.Contains('$'))
                throw new CommandException(73, "InvalidNamespace", $"Invalid namespace specified '{db}.{coll}'");
        return (db, coll);
    }

    private List<BsonDocument> Collection((string, string) key)
    {
        if (!_collections.TryGetValue(key, out var list)) _collections[key] = list = new List<BsonDocument>();
        return list;
    }

    private void Save((string Db, string Coll) key)
    {
        var dir = Path.Combine(_folder, key.Db);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, key.Coll + ".json");
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, new BsonArray(_collections[key]).ToJson(JsonSettings));
        File.Move(tmp, path, overwrite: true);
    }

    // ---- documents and filters ---------------------------------------------------------------------------

    /// <summary>Puts _id first: the given one, else the document's own, else a new ObjectId.</summary>
    private static void EnsureIdFirst(BsonDocument doc, BsonValue? id)
    {
        if (id == null && doc.TryGetValue("_id", out var own)) id = own;
        if (id != null && doc.TryGetValue("_id", out var mine) && !Same(mine, id))
            throw new CommandException(66, "ImmutableField", "The _id field cannot be changed");
        doc.Remove("_id");
        doc.InsertAt(0, new BsonElement("_id", id ?? ObjectId.GenerateNewId()));
    }

    private static void SetPath(BsonDocument doc, string path, BsonValue value)
    {
        var parts = path.Split('.');
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (!doc.TryGetValue(parts[i], out var next)) doc[parts[i]] = next = new BsonDocument();
            doc = next as BsonDocument
                  ?? throw new CommandException(28, "PathNotViable", $"Cannot create field '{parts[i + 1]}' in element {{{parts[i]}: {next}}}");
        }
        doc[parts[^1]] = value;
    }

    /// <summary>Equality, $eq, $in, $and, dotted paths (through arrays of documents, and matching array elements).</summary>
    public static bool Matches(BsonDocument doc, BsonDocument filter)
    {
        foreach (var e in filter)
        {
            if (e.Name == "$and")
            {
                if (!e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument))) return false;
                continue;
            }
            if (e.Name.StartsWith('$')) throw new CommandException(2, "BadValue", $"MongoStandIn does not support {e.Name} in a filter");
            var values = new List<BsonValue>();
            Walk(doc, e.Name.Split('.'), 0, values);
            if (e.Value is BsonDocument cond && cond.ElementCount > 0 && cond.GetElement(0).Name.StartsWith('$'))
            {
                foreach (var op in cond)
                {
                    var ok = op.Name switch
                    {
                        "$eq" => EqualsAny(values, op.Value),
                        "$in" => op.Value.AsBsonArray.Any(v => EqualsAny(values, v)),
                        _ => throw new CommandException(2, "BadValue", $"MongoStandIn does not support {op.Name} in a filter"),
                    };
                    if (!ok) return false;
                }
            }
            else if (!EqualsAny(values, e.Value)) return false;
        }
        return true;
    }

    private static void Walk(BsonValue value, string[] parts, int i, List<BsonValue> found)
    {
        if (i == parts.Length) { found.Add(value); return; }
        if (value is BsonDocument d)
        {
            if (d.TryGetValue(parts[i], out var child)) Walk(child, parts, i + 1, found);
        }
        else if (value is BsonArray a)
        {
            if (int.TryParse(parts[i], out var index) && index >= 0 && index < a.Count) Walk(a[index], parts, i + 1, found);
            foreach (var item in a)
                if (item is BsonDocument) Walk(item, parts, i, found);
        }
    }

    private static bool EqualsAny(List<BsonValue> values, BsonValue target) =>
        (target.IsBsonNull && values.Count == 0)
        || values.Any(v => Same(v, target) || (v is BsonArray a && a.Any(x => Same(x, target))));

    private static bool Same(BsonValue a, BsonValue b)
    {
        if (a.IsNumeric && b.IsNumeric)
            return (a.IsInt32 || a.IsInt64) && (b.IsInt32 || b.IsInt64) ? a.ToInt64() == b.ToInt64() : a.ToDouble() == b.ToDouble();
        return a.Equals(b);
    }
}
