/*
 * The connection to the chat server: TLS over TCP, one JSON object per line both ways. CallAsync
 * adds a request id, writes the line and completes with the reply carrying the same id; lines
 * with "ev" are server events. Events that come before anyone listens are held and handed, in
 * order, to the first listener, because the server sends the contact list right after login and
 * the main window subscribes only once it is loaded. The server's certificate is pinned in
 * PinStore on first sight; a different one later is refused.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace GGMessenger;

public sealed class Conn : IDisposable
{
    readonly TcpClient _tcp;
    readonly SslStream _ssl;
    readonly SemaphoreSlim _write = new(1, 1);
    /// <summary>
    /// Calls waiting for their reply, by request id; all of them fail when the connection drops.
    /// </summary>
    readonly Dictionary<long, TaskCompletionSource<JsonElement>> _pending = [];
    /// <summary>
    /// Events read before the first listener; guarded by _pending like the listener itself.
    /// </summary>
    readonly List<JsonElement> _held = [];
    Action<JsonElement>? _event;
    long _nextId;
    bool _closed;

    public event Action? Closed;

    /// <summary>Zdarzenia serwera; pierwszy słuchacz dostaje najpierw zaległe, po kolei.</summary>
    public event Action<JsonElement> Event
    {
        add
        {
            lock (_pending)
            {
                if (_event == null) foreach (var e in _held) value(e);
                _held.Clear();
                _event += value;
            }
        }
        remove { lock (_pending) _event -= value; }
    }

    Conn(TcpClient tcp, SslStream ssl) { _tcp = tcp; _ssl = ssl; }

    /// <summary>Łączy się z serwerem "host:port" i sprawdza jego certyfikat z zapamiętanym.</summary>
    public static async Task<Conn> ConnectAsync(string server)
    {
        int colon = server.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(server[(colon + 1)..], out int port))
            throw new FormatException("Adres serwera musi mieć postać host:port.");
        string host = server[..colon];
        TcpClient tcp = new();
        bool changed = false;
        try
        {
            await tcp.ConnectAsync(host, port);
            SslStream ssl = new(tcp.GetStream(), false, (_, cert, _, _) =>
                cert != null && !(changed = !PinStore.Check(server, SHA256.HashData(cert.GetRawCertData()))));
            await ssl.AuthenticateAsClientAsync(host);
            Conn c = new(tcp, ssl);
            new Thread(c.ReadLoop) { IsBackground = true, Name = "Conn" }.Start();
            return c;
        }
        catch (AuthenticationException) when (changed)
        {
            tcp.Close();
            throw new AuthenticationException("Certyfikat serwera " + server + " jest inny niż zapamiętany przy pierwszym połączeniu. " +
                "Ktoś może podszywać się pod serwer: połączenie odrzucono.");
        }
        catch { tcp.Close(); throw; }
    }

    public async Task<JsonElement> CallAsync(Dictionary<string, object?> req)
    {
        TaskCompletionSource<JsonElement> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        long id;
        lock (_pending)
        {
            if (_closed) throw new IOException("Brak połączenia z serwerem.");
            id = ++_nextId;
            _pending[id] = tcs;
        }
        Dictionary<string, object?> line = new(req) { ["id"] = id };
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(line) + "\n");
        await _write.WaitAsync();
        try { await _ssl.WriteAsync(bytes, 0, bytes.Length); await _ssl.FlushAsync(); }
        catch (Exception ex) { Fail(ex); }
        finally { _write.Release(); }
        return await tcs.Task;
    }

    void ReadLoop()
    {
        Exception why = new IOException("Połączenie z serwerem zostało zerwane.");
        try
        {
            using StreamReader r = new(_ssl, new UTF8Encoding(false));
            string? s;
            while ((s = r.ReadLine()) != null)
            {
                if (s.Trim() == "") continue;
                JsonElement m;
                using (JsonDocument doc = JsonDocument.Parse(s)) m = doc.RootElement.Clone();
                if (m.ValueKind != JsonValueKind.Object) continue;
                if (m.TryGetProperty("ev", out _))
                {
                    Action<JsonElement>? h;
                    lock (_pending)
                    {
                        h = _event;
                        if (h == null) { _held.Add(m); continue; }
                    }
                    try { h(m); } catch { /* słuchacz sam odpowiada za swoje błędy */ }
                }
                else
                {
                    TaskCompletionSource<JsonElement>? tcs;
                    lock (_pending) _pending.Remove(J.Num(m, "id"), out tcs);
                    tcs?.TrySetResult(m);
                }
            }
        }
        catch { /* zerwane, zamknięte (Mono zgłasza to jako AggregateException) albo nie-JSON */ }
        Fail(why);
    }

    /// <summary>Kończy połączenie: oczekujące wywołania dostają wyjątek, a Closed idzie raz.</summary>
    void Fail(Exception why)
    {
        List<TaskCompletionSource<JsonElement>> waiting;
        lock (_pending)
        {
            if (_closed) return;
            _closed = true;
            waiting = [.. _pending.Values];
            _pending.Clear();
        }
        try { _tcp.Close(); } catch { }
        foreach (var t in waiting) t.TrySetException(why);
        Closed?.Invoke();
    }

    public void Dispose()
    {
        try { _ssl.Dispose(); } catch { }
        Fail(new IOException("Połączenie zamknięte."));
    }
}

/// <summary>Odczyt pól odpowiedzi serwera bez wyjątków: brak pola daje "" albo 0.</summary>
public static class J
{
    public static bool Ok(JsonElement e) => Get(e, "ok") is { ValueKind: JsonValueKind.True };

    public static string Str(JsonElement e, string name) =>
        Get(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() ?? "" : "";

    public static long Num(JsonElement e, string name) =>
        Get(e, name) is { ValueKind: JsonValueKind.Number } v ? (v.TryGetInt64(out long n) ? n : (long)v.GetDouble()) : 0;

    static JsonElement? Get(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : null;
}
