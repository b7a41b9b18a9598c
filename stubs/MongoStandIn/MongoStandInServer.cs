// Stand-in for a MongoDB server used by QuaroDor, since no MongoDB server can be had on these machines: wire protocol and commands.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

/// <summary>
/// A MongoDB server on 127.0.0.1 for the commands the official driver sends for find, insert, update, delete and
/// collection change streams; it reports itself as the primary of replica set "rs0". Documents live in the data
/// folder given (see <see cref="DocumentStore"/>).
/// </summary>
public sealed class MongoStandInServer : IDisposable
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private const int MaxBsonObjectSize = 16 * 1024 * 1024, MaxMessageSizeBytes = 48_000_000, MaxWriteBatchSize = 100_000;
    private const int DefaultFirstBatch = 101;

    private readonly DocumentStore _store;
    private readonly ConcurrentDictionary<long, Cursor> _cursors = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    private TcpListener? _listener;
    private int _port, _nextRequestId, _nextConnectionId;
    private long _nextCursorId;

    private sealed class Cursor
    {
        public required string Ns { get; init; }
        public Queue<BsonDocument>? Documents { get; init; }   // a find's documents not yet sent
        public ChangeStream? Stream { get; init; }
    }

    public MongoStandInServer(string dataFolder) => _store = new DocumentStore(dataFolder);

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> (0: a free port) and returns the port.</summary>
    public int Start(int port = 0)
    {
        if (_listener != null) throw new InvalidOperationException("already started");
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "MongoStandIn accept" }.Start(_listener);
        return _port;
    }

    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
        foreach (var client in _clients.Keys) client.Close();
        _clients.Clear();
        _cursors.Clear();
    }

    public void Dispose() => Stop();

    private void AcceptLoop(object? state)
    {
        var listener = (TcpListener)state!;
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                _clients[client] = 0;
                new Thread(() => Serve(client)) { IsBackground = true, Name = "MongoStandIn connection" }.Start();
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            // stopped
        }
    }

    // ---- wire protocol -----------------------------------------------------------------------------------

    private void Serve(TcpClient client)
    {
        var connectionId = Interlocked.Increment(ref _nextConnectionId);
        try
        {
            using var stream = client.GetStream();
            var header = new byte[16];
            while (true)
            {
                stream.ReadExactly(header);
                var length = BitConverter.ToInt32(header, 0);
                var requestId = BitConverter.ToInt32(header, 4);
                var opCode = BitConverter.ToInt32(header, 12);
                if (length < 16 || length > MaxMessageSizeBytes) return;
                var body = new byte[length - 16];
                stream.ReadExactly(body);

                if (opCode == OpQuery)
                {
                    // flags, fullCollectionName, numberToSkip, numberToReturn, query [, returnFieldsSelector]
                    var nameEnd = Array.IndexOf(body, (byte)0, 4);
                    var fullName = Encoding.UTF8.GetString(body, 4, nameEnd - 4);
                    var command = ReadDocument(body, nameEnd + 1 + 8, out _);
                    if (command.TryGetValue("$query", out var wrapped)) command = wrapped.AsBsonDocument;
                    var db = fullName.Split('.')[0];
                    Write(stream, OpReply, requestId, w =>
                    {
                        w.Write(0);   // responseFlags
                        w.Write(0L);  // cursorID
                        w.Write(0);   // startingFrom
                        w.Write(1);   // numberReturned
                        w.Write(Run(command, db, connectionId).ToBson());
                    });
                }
                else if (opCode == OpMsg)
                {
                    var flags = BitConverter.ToUInt32(body, 0);
                    var end = body.Length - ((flags & 1) != 0 ? 4 : 0);   // checksumPresent: a CRC-32C at the end, not checked
                    BsonDocument? command = null;
                    var sequences = new List<(string Name, BsonArray Docs)>();
                    for (var pos = 4; pos < end;)
                    {
                        var kind = body[pos++];
                        if (kind == 0)
                        {
                            command = ReadDocument(body, pos, out var size);
                            pos += size;
                        }
                        else if (kind == 1)
                        {
                            var sectionEnd = pos + BitConverter.ToInt32(body, pos);
                            var nameEnd = Array.IndexOf(body, (byte)0, pos + 4);
                            var name = Encoding.UTF8.GetString(body, pos + 4, nameEnd - pos - 4);
                            var docs = new BsonArray();
                            for (pos = nameEnd + 1; pos < sectionEnd; pos += BitConverter.ToInt32(body, pos))
                                docs.Add(ReadDocument(body, pos, out _));
                            sequences.Add((name, docs));
                            pos = sectionEnd;
                        }
                        else return;   // unknown section kind: drop the connection
                    }
                    if (command == null) return;
                    foreach (var (name, docs) in sequences) command[name] = docs;
                    var reply = Run(command, command.GetValue("$db", "admin").AsString, connectionId);
                    if ((flags & 2) != 0) continue;   // moreToCome: the client wants no reply
                    Write(stream, OpMsg, requestId, w =>
                    {
                        w.Write(0u);        // flagBits
                        w.Write((byte)0);   // section kind 0: the body
                        w.Write(reply.ToBson());
                    });
                }
                else return;   // OP_COMPRESSED and the legacy opcodes are not offered
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException)
        {
            // the client went away
        }
        finally
        {
            _clients.TryRemove(client, out _);
            client.Close();
        }
    }

    private static BsonDocument ReadDocument(byte[] buffer, int offset, out int size)
    {
        size = BitConverter.ToInt32(buffer, offset);
        using var memory = new MemoryStream(buffer, offset, size, writable: false);
        using var reader = new BsonBinaryReader(memory);
        return BsonSerializer.Deserialize<BsonDocument>(reader);
    }

    private void Write(NetworkStream stream, int opCode, int responseTo, Action<BinaryWriter> writeBody)
    {
        using var memory = new MemoryStream();
        using (var w = new BinaryWriter(memory, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(0);   // messageLength, filled in below
            w.Write(Interlocked.Increment(ref _nextRequestId));
            w.Write(responseTo);
            w.Write(opCode);
            writeBody(w);
            w.Seek(0, SeekOrigin.Begin);
            w.Write((int)memory.Length);
        }
        stream.Write(memory.GetBuffer(), 0, (int)memory.Length);
    }

    // ---- commands ----------------------------------------------------------------------------------------

    private BsonDocument Run(BsonDocument command, string db, int connectionId)
    {
        var name = command.ElementCount > 0 ? command.GetElement(0).Name : "";
        try
        {
            return name switch
            {
                "hello" or "isMaster" or "ismaster" => Hello(name, connectionId),
                "ping" or "endSessions" => Ok(),
                "buildInfo" or "buildinfo" => Ok(new BsonDocument
                {
                    { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "maxBsonObjectSize", MaxBsonObjectSize },
                }),
                "find" => Find(command, db),
                "getMore" => GetMore(command),
                "killCursors" => KillCursors(command),
                "insert" => Insert(command, db),
                "update" => Update(command, db),
                "delete" => Delete(command, db),
                "aggregate" => Aggregate(command, db),
                _ => throw new CommandException(59, "CommandNotFound", $"no such command: '{name}'"),
            };
        }
        catch (Exception e)
        {
            var (code, codeName) = e is CommandException c ? (c.Code, c.CodeName) : (1, "InternalError");
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", code }, { "codeName", codeName } };
        }
    }

    private static BsonDocument Ok(BsonDocument? fields = null)
    {
        var reply = fields ?? new BsonDocument();
        reply["ok"] = 1.0;
        return reply;
    }

    private BsonDocument Hello(string commandName, int connectionId)
    {
        var address = $"127.0.0.1:{_port}";
        return Ok(new BsonDocument
        {
            { "helloOk", true },
            { commandName == "hello" ? "isWritablePrimary" : "ismaster", true },
            { "secondary", false },
            { "setName", "rs0" },
            { "hosts", new BsonArray { address } },
            { "primary", address },
            { "me", address },
            { "minWireVersion", 0 },
            { "maxWireVersion", 21 },
            { "maxBsonObjectSize", MaxBsonObjectSize },
            { "maxMessageSizeBytes", MaxMessageSizeBytes },
            { "maxWriteBatchSize", MaxWriteBatchSize },
            { "localTime", DateTime.UtcNow },
            { "logicalSessionTimeoutMinutes", 30 },
            { "connectionId", connectionId },
            { "readOnly", false },
        });
    }

    private static string CollectionName(BsonDocument command, string field) =>
        command[field] is BsonString s ? s.Value : throw new CommandException(73, "InvalidNamespace", $"'{field}' must name a collection");

    private BsonDocument Find(BsonDocument command, string db)
    {
        var coll = CollectionName(command, "find");
        foreach (var unsupported in new[] { "sort", "projection", "skip", "collation", "hint", "min", "max" })
            if (command.TryGetValue(unsupported, out var v) && !(v is BsonDocument { ElementCount: 0 } || (v.IsNumeric && v.ToInt64() == 0)))
                throw new CommandException(2, "BadValue", $"MongoStandIn does not support '{unsupported}' in find");
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        var limit = command.GetValue("limit", 0).ToInt64();
        var singleBatch = command.GetValue("singleBatch", false).ToBoolean() || limit < 0;
        var docs = new Queue<BsonDocument>(_store.Find(db, coll, filter, Math.Abs(limit)));
        var batchSize = command.TryGetValue("batchSize", out var b) ? b.ToInt32() : DefaultFirstBatch;
        var ns = $"{db}.{coll}";
        var first = Take(docs, singleBatch ? int.MaxValue : batchSize);
        var id = docs.Count == 0 || singleBatch ? 0 : NewCursor(new Cursor { Ns = ns, Documents = docs });
        return CursorReply(ns, id, "firstBatch", first, null);
    }

    private BsonDocument Aggregate(BsonDocument command, string db)
    {
        var pipeline = command.GetValue("pipeline", new BsonArray()).AsBsonArray;
        if (pipeline.Count == 0 || pipeline[0] is not BsonDocument first || !first.Contains("$changeStream"))
            throw new CommandException(2, "BadValue", "MongoStandIn supports aggregate only for a $changeStream");
        var options = first["$changeStream"].AsBsonDocument;
        var fullDocument = options.GetValue("fullDocument", "default").AsString;
        if (fullDocument is not ("default" or "updateLookup"))
            throw new CommandException(2, "BadValue", $"MongoStandIn does not support fullDocument '{fullDocument}'");
        var matches = pipeline.Skip(1).Select(stage =>
            stage is BsonDocument { ElementCount: 1 } s && s.GetElement(0).Name == "$match"
                ? s[0].AsBsonDocument
                : throw new CommandException(2, "BadValue", $"MongoStandIn supports only $match after $changeStream, not {stage}")).ToList();
        var token = options.GetValue("resumeAfter", null) ?? options.GetValue("startAfter", null);
        var coll = command["aggregate"] is BsonString s ? s.Value : null;   // aggregate: 1 watches the whole database
        var stream = new ChangeStream
        {
            Db = db,
            Collection = coll,
            Matches = matches,
            UpdateLookup = fullDocument == "updateLookup",
            Position = token is null or BsonNull ? _store.CurrentTs() : DocumentStore.ParseToken(token),
        };
        var batchSize = command.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", DefaultFirstBatch).ToInt32();
        var events = _store.ReadEvents(stream, batchSize, TimeSpan.Zero);
        var ns = coll != null ? $"{db}.{coll}" : $"{db}.$cmd.aggregate";
        return CursorReply(ns, NewCursor(new Cursor { Ns = ns, Stream = stream }), "firstBatch", events, DocumentStore.Token(stream.Position));
    }

    private BsonDocument GetMore(BsonDocument command)
    {
        var id = command["getMore"].ToInt64();
        if (!_cursors.TryGetValue(id, out var cursor)) throw new CommandException(43, "CursorNotFound", $"cursor id {id} not found");
        var batchSize = command.TryGetValue("batchSize", out var b) && b.ToInt32() > 0 ? b.ToInt32() : int.MaxValue;
        if (cursor.Stream != null)
        {
            var wait = TimeSpan.FromMilliseconds(command.TryGetValue("maxTimeMS", out var t) ? t.ToInt64() : 1000);
            var events = _store.ReadEvents(cursor.Stream, batchSize, wait);
            return CursorReply(cursor.Ns, id, "nextBatch", events, DocumentStore.Token(cursor.Stream.Position));
        }
        var next = Take(cursor.Documents!, batchSize);
        if (cursor.Documents!.Count == 0)
        {
            _cursors.TryRemove(id, out _);
            id = 0;
        }
        return CursorReply(cursor.Ns, id, "nextBatch", next, null);
    }

    private BsonDocument KillCursors(BsonDocument command)
    {
        var killed = new BsonArray();
        var notFound = new BsonArray();
        foreach (var id in command.GetValue("cursors", new BsonArray()).AsBsonArray)
            (_cursors.TryRemove(id.ToInt64(), out _) ? killed : notFound).Add(id);
        return Ok(new BsonDocument
        {
            { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() },
        });
    }

    private BsonDocument Insert(BsonDocument command, string db)
    {
        var coll = CollectionName(command, "insert");
        return Writes(command, "documents", (doc, _) =>
        {
            _store.Insert(db, coll, doc);
            return 1;
        });
    }

    private BsonDocument Update(BsonDocument command, string db)
    {
        var coll = CollectionName(command, "update");
        var modified = 0;
        var upserted = new BsonArray();
        var reply = Writes(command, "updates", (spec, index) =>
        {
            var (n, nModified, id) = _store.Update(db, coll, spec.GetValue("q", new BsonDocument()).AsBsonDocument, spec["u"],
                spec.GetValue("upsert", false).ToBoolean(), spec.GetValue("multi", false).ToBoolean());
            modified += nModified;
            if (id != null) upserted.Add(new BsonDocument { { "index", index }, { "_id", id } });
            return n;
        });
        reply.InsertAt(1, new BsonElement("nModified", modified));
        if (upserted.Count > 0) reply.InsertAt(1, new BsonElement("upserted", upserted));
        return reply;
    }

    private BsonDocument Delete(BsonDocument command, string db)
    {
        var coll = CollectionName(command, "delete");
        return Writes(command, "deletes", (spec, _) =>
            _store.Delete(db, coll, spec.GetValue("q", new BsonDocument()).AsBsonDocument, spec.GetValue("limit", 0).ToInt32() == 1));
    }

    /// <summary>Runs each statement of a write command; a failing one becomes a write error (and stops an ordered command).</summary>
    private static BsonDocument Writes(BsonDocument command, string field, Func<BsonDocument, int, int> apply)
    {
        var statements = command.GetValue(field, new BsonArray()).AsBsonArray;
        var ordered = command.GetValue("ordered", true).ToBoolean();
        var n = 0;
        var errors = new BsonArray();
        for (var i = 0; i < statements.Count; i++)
        {
            try
            {
                n += apply(statements[i].AsBsonDocument, i);
            }
            catch (CommandException e)
            {
                errors.Add(new BsonDocument { { "index", i }, { "code", e.Code }, { "codeName", e.CodeName }, { "errmsg", e.Message } });
                if (ordered) break;
            }
        }
        var reply = new BsonDocument("n", n);
        if (errors.Count > 0) reply["writeErrors"] = errors;
        return Ok(reply);
    }

    // ---- cursors -----------------------------------------------------------------------------------------

    private long NewCursor(Cursor cursor)
    {
        var id = Interlocked.Increment(ref _nextCursorId);
        _cursors[id] = cursor;
        return id;
    }

    private static List<BsonDocument> Take(Queue<BsonDocument> docs, int count)
    {
        var batch = new List<BsonDocument>();
        while (batch.Count < count && docs.Count > 0) batch.Add(docs.Dequeue());
        return batch;
    }

    private static BsonDocument CursorReply(string ns, long id, string batchName, List<BsonDocument> batch, BsonDocument? postBatchResumeToken)
    {
        var cursor = new BsonDocument { { batchName, new BsonArray(batch) } };
        if (postBatchResumeToken != null) cursor["postBatchResumeToken"] = postBatchResumeToken;
        cursor["id"] = id;
        cursor["ns"] = ns;
        return Ok(new BsonDocument("cursor", cursor));
    }
}
