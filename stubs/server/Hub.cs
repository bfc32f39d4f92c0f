/*
 * Stand-in for the real chat server: all of its state (accounts, contacts, groups, keys, files,
 * devices) held in memory behind one lock, and the commands of shared/protocol.md. A request is
 * handled under the lock; the events it causes are collected and queued after its reply, so the
 * caller always sees the reply first.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace GGMessenger;

/// <summary>A refusal: the reply gets ok false with this message.</summary>
sealed class Refused(string message) : Exception(message);

sealed class Account(long num, string password)
{
    public readonly long Num = num;
    public readonly string Password = password;
    public string Status = "available", Desc = "";
    public long Last, Av, AvSeq;
    public byte[]? Avatar;
    public readonly List<long> Contacts = [], Pending = [];
    public readonly HashSet<long> Hidden = [], Blocked = [];
    public readonly List<object> Stored = [];
    public readonly List<Client> Conns = [];
}

sealed class Group
{
    public long Id, Owner;
    public string Name = "";
    public List<long> Members = [];
}

sealed class Upload
{
    public string Id = "", Name = "";
    public long From, To, Size;
    public readonly MemoryStream Data = new();
}

sealed record Key(long Num, long Kid, string Pub, string Label);
sealed record Device(long Id, long Num, string Label, long Created);
sealed record PairCode(long Num, string Code, string Label, long Expires);

static class Hub
{
    public static readonly JsonSerializerOptions Opt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    const long MaxFile = 67_108_864;

    public static readonly Dictionary<long, Account> Accounts = [];
    static readonly Dictionary<long, Group> Groups = [];
    static readonly List<Key> Keys = [];
    static readonly Dictionary<string, Upload> Files = [];
    static readonly List<Device> Devices = [];
    static readonly List<PairCode> Codes = [];
    static long _gid, _kid, _did;

    public static JsonElement Ice;
    public static string UpdateVersion = "", UpdateSha = "", Fingerprint = "";
    public static byte[] Update = [];

    static readonly object Gate = new();
    static readonly List<(Client To, object Ev)> Outbox = [];

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Handles one request line and queues its reply, then the events it caused.</summary>
    public static void Request(Client c, string line)
    {
        lock (Gate)
        {
            JsonElement? id = null;
            string reply;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var r = doc.RootElement;
                if (r.ValueKind != JsonValueKind.Object) throw new Refused("Błędne polecenie.");
                if (r.TryGetProperty("id", out var i)) id = i.Clone();
                reply = Reply(id, null, Run(c, Str(r, "cmd"), r));
            }
            catch (Exception e)
            {
                Outbox.Clear();
                reply = Reply(id, e is Refused ? e.Message : "Błędne polecenie.", null);
            }
            c.Out.Writer.TryWrite(reply);
            Flush();
        }
    }

    /// <summary>A dropped connection: the last one of an account takes it offline.</summary>
    public static void Closed(Client c)
    {
        lock (Gate)
        {
            if (c.Me is { } a && a.Conns.Remove(c) && a.Conns.Count == 0)
            {
                a.Last = Now;
                Presence(a);
            }
            Flush();
        }
    }

    static object? Run(Client c, string cmd, JsonElement r)
    {
        if (cmd == "login") return Login(c, r);
        if (cmd == "pair") return Pair(r);
        var me = c.Me ?? throw new Refused("Najpierw się zaloguj.");
        switch (cmd)
        {
            case "contacts":
                return new { contacts = Cards(me) };
            case "contact_add":
            {
                var o = Other(r, "num");
                if (o == me) throw new Refused("Nie możesz dodać samego siebie.");
                if (!o.Blocked.Contains(me.Num) && !o.Pending.Contains(me.Num))
                {
                    o.Pending.Add(me.Num);
                    Emit(o, new { ev = "auth_request", @from = me.Num });
                }
                return null;
            }
            case "auth_accept":
            {
                var o = Other(r, "num");
                if (!me.Pending.Remove(o.Num)) throw new Refused("Ta osoba nie prosiła o dodanie.");
                o.Pending.Remove(me.Num);
                if (!me.Contacts.Contains(o.Num)) me.Contacts.Add(o.Num);
                if (!o.Contacts.Contains(me.Num)) o.Contacts.Add(me.Num);
                Emit(me, new { ev = "contacts", contacts = Cards(me) });
                Emit(o, new { ev = "contacts", contacts = Cards(o) });
                return null;
            }
            case "auth_reject":
                me.Pending.Remove(Num(r, "num"));
                return null;
            case "contact_del":
                me.Contacts.Remove(Num(r, "num"));
                return null;
            case "status":
                me.Status = Str(r, "status");
                me.Desc = Str(r, "desc");
                Presence(me);
                return null;
            case "hide":
            {
                long n = Num(r, "num");
                if (Bool(r, "on")) me.Hidden.Add(n); else me.Hidden.Remove(n);
                PresenceTo(me, n);
                return null;
            }
            case "block":
            case "unblock":
            {
                long n = Num(r, "num");
                if (cmd == "block") me.Blocked.Add(n); else me.Blocked.Remove(n);
                PresenceTo(me, n);
                return null;
            }
            case "blocklist":
                return new { nums = me.Blocked.Order().ToList() };
            case "msg":
                return Message(c, me, r);
            case "typing":
            {
                if (Accounts.TryGetValue(Num(r, "to"), out var o) && !o.Blocked.Contains(me.Num))
                    Emit(o, new { ev = "typing", @from = me.Num, on = Bool(r, "on") });
                return null;
            }
            case "group_list":
                return new
                {
                    groups = Groups.Values.Where(g => g.Members.Contains(me.Num))
                        .Select(g => new { id = g.Id, name = g.Name, owner = g.Owner, members = g.Members }).ToList(),
                };
            case "group_create":
            {
                var members = Nums(r, "members").Where(n => n != me.Num).Distinct().ToList();
                if (members.Any(n => !me.Contacts.Contains(n))) throw new Refused("Do grupy można dodać tylko swoje kontakty.");
                var g = new Group { Id = ++_gid, Name = Str(r, "name"), Owner = me.Num, Members = [me.Num, .. members] };
                Groups[g.Id] = g;
                GroupChanged(g);
                return new { group = g.Id };
            }
            case "group_add":
            {
                var g = GroupOf(r);
                if (g.Owner != me.Num) throw new Refused("Tylko właściciel grupy może dodawać osoby.");
                long n = Num(r, "num");
                if (!me.Contacts.Contains(n)) throw new Refused("Do grupy można dodać tylko swoje kontakty.");
                if (!g.Members.Contains(n)) g.Members.Add(n);
                GroupChanged(g);
                return null;
            }
            case "group_leave":
            {
                var g = GroupOf(r);
                if (!g.Members.Remove(me.Num)) throw new Refused("Nie należysz do tej grupy.");
                if (g.Members.Count == 0) Groups.Remove(g.Id);
                else if (g.Owner == me.Num) g.Owner = g.Members[0];
                GroupChanged(g);
                Emit(me, new { ev = "group", id = g.Id });
                return null;
            }
            case "avatar_set":
            {
                byte[] data = Bytes(r, "data");
                if (data.Length > 40_000) throw new Refused("Awatar jest za duży.");
                me.Avatar = data;
                me.Av = ++me.AvSeq;
                AvatarChanged(me);
                return null;
            }
            case "avatar_del":
                me.Avatar = null;
                me.Av = 0;
                AvatarChanged(me);
                return null;
            case "avatar_get":
                return new { data = Other(r, "num").Avatar ?? throw new Refused("Ta osoba nie ma awatara.") };
            case "e2e_register":
            {
                string pub = Str(r, "pub");
                var k = Keys.FirstOrDefault(k => k.Num == me.Num && k.Pub == pub);
                if (k == null) Keys.Add(k = new Key(me.Num, ++_kid, pub, Str(r, "label")));
                return new { num = k.Kid };
            }
            case "e2e_keys":
            {
                var want = Nums(r, "members");
                return new
                {
                    keys = Keys.Where(k => want.Contains(k.Num))
                        .Select(k => new { num = k.Num, kid = k.Kid, pub = k.Pub, label = k.Label }).ToList(),
                };
            }
            case "file_put":
                return FilePut(me, r);
            case "file_get":
            {
                if (!Files.TryGetValue(Str(r, "fid"), out var f)) throw new Refused("Nie ma takiego pliku.");
                return new { data = Slice(f.Data.GetBuffer(), f.Data.Length, Num(r, "off"), Num(r, "len")), size = f.Size };
            }
            case "call":
            {
                if (!Accounts.TryGetValue(Num(r, "to"), out var o) || o.Conns.Count == 0)
                    throw new Refused("Rozmówca jest niedostępny.");
                if (!o.Blocked.Contains(me.Num))
                    Emit(o, new { ev = "call", @from = me.Num, ck = Str(r, "ck"), cid = Num(r, "cid"), body = Str(r, "body") });
                return null;
            }
            case "ice_servers":
                return new { ice = Ice };
            case "update_check":
                return new { version = UpdateVersion, size = UpdateVersion == "" ? 0 : Update.Length, sha256 = UpdateVersion == "" ? "" : UpdateSha };
            case "update_get":
                if (UpdateVersion == "") throw new Refused("Serwer nie ma aktualizacji.");
                return new { data = Slice(Update, Update.Length, Num(r, "off"), Num(r, "len")) };
            case "pair_start":
            {
                var p = new PairCode(me.Num, RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), Str(r, "label"), Now + 300);
                Codes.Add(p);
                return new { num = me.Num, code = p.Code, fingerprint = Fingerprint, expires = p.Expires };
            }
            case "device_list":
                return new
                {
                    devices = Devices.Where(d => d.Num == me.Num)
                        .Select(d => new { id = d.Id, label = d.Label, created = d.Created }).ToList(),
                };
            case "device_del":
            {
                long id = Num(r, "num");
                var d = Devices.FirstOrDefault(d => d.Id == id && d.Num == me.Num) ?? throw new Refused("Nie ma takiego urządzenia.");
                Devices.Remove(d);
                return null;
            }
            default:
                throw new Refused("Nieznane polecenie.");
        }
    }

    static object Login(Client c, JsonElement r)
    {
        if (c.Me != null) throw new Refused("Już zalogowano.");
        if (!Accounts.TryGetValue(Num(r, "num"), out var a) || a.Password != Str(r, "password"))
            throw new Refused("Zły numer lub hasło.");
        c.Me = a;
        a.Conns.Add(c);
        To(c, new { ev = "contacts", contacts = Cards(a) });
        foreach (long f in a.Pending) To(c, new { ev = "auth_request", @from = f });
        foreach (object m in a.Stored) To(c, m);
        a.Stored.Clear();
        if (a.Conns.Count == 1) Presence(a);
        return new { status = a.Status, desc = a.Desc };
    }

    static object Pair(JsonElement r)
    {
        long num = Num(r, "num");
        string code = Str(r, "code");
        var p = Codes.FirstOrDefault(p => p.Num == num && p.Code == code && p.Expires >= Now)
                ?? throw new Refused("Zły albo nieważny kod.");
        Codes.Remove(p);
        // Nazwa nadana na komputerze ma pierwszeństwo; telefon podaje swoją, gdy tamtej brak.
        var d = new Device(++_did, num, p.Label != "" ? p.Label : Str(r, "label"), Now);
        Devices.Add(d);
        return new { device = new { id = d.Id, label = d.Label, created = d.Created } };
    }

    static object? Message(Client c, Account me, JsonElement r)
    {
        long to = Num(r, "to"), cid = Num(r, "cid"), ts = Now;
        string body = Str(r, "body");
        if (to < 0)
        {
            if (!Groups.TryGetValue(-to, out var g) || !g.Members.Contains(me.Num)) throw new Refused("Nie należysz do tej grupy.");
            foreach (long m in g.Members)
                if (m != me.Num && Accounts.TryGetValue(m, out var a))
                    Deliver(a, me, new { ev = "msg", @from = me.Num, body, ts, group = g.Id });
        }
        else Deliver(Other(r, "to"), me, new { ev = "msg", @from = me.Num, body, ts, group = 0L });
        To(c, new { ev = "delivered", @from = to, cid });
        return null;
    }

    /// <summary>To the online account, else kept for its next login; dropped when it blocked the sender.</summary>
    static void Deliver(Account a, Account from, object ev)
    {
        if (a.Blocked.Contains(from.Num)) return;
        if (a.Conns.Count > 0) Emit(a, ev); else a.Stored.Add(ev);
    }

    static object FilePut(Account me, JsonElement r)
    {
        string fid = Str(r, "fid");
        Upload? f;
        if (fid == "")
        {
            long size = Num(r, "size");
            if (size > MaxFile) throw new Refused("Plik jest za duży (najwyżej 64 MB).");
            f = new Upload
            {
                Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                From = me.Num, To = Num(r, "to"), Name = Str(r, "name"), Size = size,
            };
        }
        else if (!Files.TryGetValue(fid, out f) || f.From != me.Num) throw new Refused("Nie ma takiego pliku.");
        byte[] data = Bytes(r, "data");
        if (Num(r, "off") != f.Data.Length) throw new Refused("Części pliku przyszły nie po kolei.");
        if (f.Data.Length + data.Length > f.Size) throw new Refused("Plik jest większy, niż zapowiedziano.");
        f.Data.Write(data);
        Files[f.Id] = f;
        return new { fid = f.Id };
    }

    // ---- presence, events ----

    /// <summary>How an account looks to the viewer: offline when away from the server, invisible, hiding or blocking.</summary>
    static Dictionary<string, object?> Card(Account a, long viewer, string? ev = null)
    {
        bool off = a.Conns.Count == 0 || a.Status == "invisible" || a.Hidden.Contains(viewer) || a.Blocked.Contains(viewer);
        var d = new Dictionary<string, object?>();
        if (ev != null) d["ev"] = ev;
        d["num"] = a.Num;
        d["status"] = off ? "offline" : a.Status;
        d["desc"] = off ? "" : a.Desc;
        d["last"] = a.Last;
        d["av"] = a.Av;
        return d;
    }

    static List<Dictionary<string, object?>> Cards(Account a) =>
        a.Contacts.Where(Accounts.ContainsKey).Select(n => Card(Accounts[n], a.Num)).ToList();

    /// <summary>The accounts that have this one on their list.</summary>
    static IEnumerable<Account> Watchers(Account a) => Accounts.Values.Where(w => w.Contacts.Contains(a.Num));

    static void Presence(Account a)
    {
        foreach (var w in Watchers(a)) Emit(w, Card(a, w.Num, "presence"));
    }

    static void PresenceTo(Account a, long viewer)
    {
        if (Accounts.TryGetValue(viewer, out var w) && w.Contacts.Contains(a.Num)) Emit(w, Card(a, w.Num, "presence"));
    }

    static void AvatarChanged(Account a)
    {
        var ev = new { ev = "avatar", num = a.Num, av = a.Av };
        Emit(a, ev);
        foreach (var w in Watchers(a)) Emit(w, ev);
    }

    static void GroupChanged(Group g)
    {
        foreach (long m in g.Members)
            if (Accounts.TryGetValue(m, out var a)) Emit(a, new { ev = "group", id = g.Id });
    }

    static void To(Client c, object ev) => Outbox.Add((c, ev));

    static void Emit(Account a, object ev)
    {
        foreach (var c in a.Conns) To(c, ev);
    }

    static void Flush()
    {
        foreach (var (c, ev) in Outbox) c.Out.Writer.TryWrite(JsonSerializer.Serialize(ev, Opt));
        Outbox.Clear();
    }

    static string Reply(JsonElement? id, string? err, object? fields)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = Opt.Encoder }))
        {
            w.WriteStartObject();
            if (id is { } i) { w.WritePropertyName("id"); i.WriteTo(w); }
            w.WriteBoolean("ok", err == null);
            if (err != null) w.WriteString("err", err);
            if (fields != null)
                foreach (var p in JsonSerializer.SerializeToElement(fields, Opt).EnumerateObject()) p.WriteTo(w);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    // ---- request fields ----

    static Account Other(JsonElement r, string name) =>
        Accounts.TryGetValue(Num(r, name), out var a) ? a : throw new Refused("Nie ma takiego numeru.");

    static Group GroupOf(JsonElement r) =>
        Groups.TryGetValue(Num(r, "gid"), out var g) ? g : throw new Refused("Nie ma takiej grupy.");

    static byte[] Slice(byte[] b, long held, long off, long len)
    {
        off = Math.Clamp(off, 0, held);
        len = Math.Clamp(len, 0, held - off);
        return b.AsSpan((int)off, (int)len).ToArray();
    }

    static long Num(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : 0;

    static string Str(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    static bool Bool(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    static byte[] Bytes(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.TryGetBytesFromBase64(out var b) ? b : [];

    static List<long> Nums(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt64(out _)).Select(x => x.GetInt64()).ToList()
            : [];
}
