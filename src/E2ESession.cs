/*
 * Keeps one process-wide encryption state for the signed-in number and falls back to plain text
 * whenever it cannot encrypt. InitAsync loads or creates the DPAPI-protected private key,
 * registers its public half with the server and stores the server-assigned kid. Until that
 * succeeds, Ready is false and SealFor and Unseal pass text through. KeysOf fetches other numbers'
 * public keys through the server and caches them; HasKeys, SealFor, Unseal and Fingerprints all
 * read keys through it. Unseal pins each sender device's key on first sight and rejects a
 * different key later.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GGMessenger;

/// <summary>Sesja szyfrowania end-to-end na tym komputerze. Klucz prywatny tego komputera
/// jest chroniony przez Windows DPAPI.</summary>
public static class E2ESession
{
    /// <summary>
    /// Number to fetch time and key list, guarded by locking the dictionary itself; an empty list
    /// is cached too and means the number had no keys.
    /// </summary>
    private static readonly Dictionary<long, (DateTime At, List<Key> Keys)> _cache = new();
    /// <summary>
    /// Serializes the load-modify-save of the pin file so concurrent Unseal calls cannot drop each
    /// other's new pins.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Extra DPAPI input; Unprotect needs the same bytes as Protect, so changing them makes
    /// existing key files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GGMessenger-e2e-v1");
    private static byte[]? _priv, _pub;
    /// <summary>
    /// Server-assigned id of this computer's key, taken from the registration reply's "num" and
    /// written into every sealed envelope.
    /// </summary>
    private static uint _kid;

    public static bool Ready => _priv != null;
    public static byte[]? MyPub => _pub;

    /// <summary>Tworzy albo wczytuje klucz i rejestruje go na serwerze. Blad zostawia
    /// sesje bez klucza, wtedy wiadomosci ida zwyklym tekstem.</summary>
    public static async Task InitAsync(Conn c, long num)
    {
        try
        {
            string keyFile = Path.Combine(PinStore.Dir, $"e2e_{num}.key");
            byte[] priv;
            // A file that cannot be unprotected throws into the catch below and is not replaced,
            // so the session stays keyless.
            if (File.Exists(keyFile))
                priv = ProtectedData.Unprotect(File.ReadAllBytes(keyFile), Entropy,
                    DataProtectionScope.CurrentUser);
            else
            {
                priv = E2E.NewPrivateKey();
                File.WriteAllBytes(keyFile, ProtectedData.Protect(priv, Entropy, DataProtectionScope.CurrentUser));
            }
            byte[] pub = E2E.PublicKey(priv);
            var reg = await c.CallAsync(new Dictionary<string, object>
            {
                ["cmd"] = "e2e_register", ["pub"] = Convert.ToBase64String(pub),
                ["label"] = "Komputer " + Environment.MachineName,
            });
            // A refused registration returns before any field is set, leaving whatever state was
            // there before.
            if (!J.Ok(reg)) return;
            _priv = priv; _pub = pub; _kid = (uint)J.Num(reg, "num");
            // Drops cached key lists so every later lookup refetches after this registration.
            lock (_cache) _cache.Clear();
        }
        catch
        {
            _priv = null;
        }
    }

    public sealed record Key(uint Kid, byte[] Pub, string Label);

    /// <summary>Klucze publiczne adresatow, z pamiecia na 10 minut</summary>
    public static async Task<Dictionary<long, List<Key>>> KeysOf(Conn c, IEnumerable<long> nums, bool force = false)
    {
        // Distinct means each number is asked for once, and keeps the ToDictionary at the end from
        // throwing on duplicates.
        var want = nums.Distinct().ToList();
        List<long> need;
        lock (_cache)
            need = want.Where(n => force || !_cache.TryGetValue(n, out var e) ||
                                   DateTime.UtcNow - e.At > TimeSpan.FromMinutes(10)).ToList();
        if (need.Count > 0)
        {
            var r = await c.CallAsync(new Dictionary<string, object> { ["cmd"] = "e2e_keys", ["members"] = need });
            if (J.Ok(r))
            {
                // Every requested number gets an entry even when the reply lists nothing for it,
                // so keyless numbers are cached as empty for ten minutes; entries for numbers that
                // were not asked for are ignored.
                var got = need.ToDictionary(n => n, _ => new List<Key>());
                if (r.TryGetProperty("keys", out var arr))
                    foreach (var k in arr.EnumerateArray())
                        if (got.TryGetValue(J.Num(k, "num"), out var list))
                            list.Add(new Key((uint)J.Num(k, "kid"), Convert.FromBase64String(J.Str(k, "pub")), J.Str(k, "label")));
                lock (_cache) foreach (var kv in got) _cache[kv.Key] = (DateTime.UtcNow, kv.Value);
            }
        }
        // When the call fails, stale entries are still returned and never-cached numbers map to an
        // empty list, so the result always has a key for every wanted number.
        lock (_cache)
            return want.ToDictionary(n => n, n => _cache.TryGetValue(n, out var e) ? e.Keys : []);
    }

    public static async Task<bool> HasKeys(Conn c, IReadOnlyList<long> nums)
    {
        if (_priv == null || nums.Count == 0) return false;
        var keys = await KeysOf(c, nums);
        return nums.All(n => keys[n].Count > 0);
    }

    /// <summary>Szyfruje pod klucze grupy; (tresc, zaszyfrowane)</summary>
    public static async Task<(string Text, bool Sealed)> SealFor(Conn c, IReadOnlyList<long> nums, string text)
    {
        if (_priv == null || nums.Count == 0) return (text, false);
        var keys = await KeysOf(c, nums);
        var rs = new List<E2E.Recipient>();
        foreach (long n in nums)
        {
            // One member without any key sends the whole message unencrypted.
            if (keys[n].Count == 0) return (text, false);
            // Each device is a separate recipient: three members with two devices each give six,
            // and thirteen such members give 26, which exceeds the limit below.
            rs.AddRange(keys[n].Select(k => new E2E.Recipient(k.Kid, k.Pub)));
        }
        if (rs.Count > E2E.MaxEntries) return (text, false); // bez sensu dla wiekszych grup
        return (E2E.Seal(_kid, _priv, rs, Encoding.UTF8.GetBytes(text)), true);
    }

    private static string PinFile => Path.Combine(PinStore.Dir, "e2e_pins.json");

    private static Dictionary<string, string> LoadPins()
    {
        // A missing or unparsable pin file counts as empty, so the next new pin rewrites it with
        // only the pins known from then on; one that cannot be read now fails this message
        // instead, so its pins are not overwritten.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PinFile)) ?? []; }
        catch (Exception e) when (e is FileNotFoundException or JsonException) { return []; }
    }

    public static async Task<(string Text, bool Sealed)> Unseal(Conn c, long from, string body)
    {
        // Bodies that are not envelopes are returned unchanged and reported as not sealed.
        if (!E2E.IsEnvelope(body)) return (body, false);
        if (_priv == null) return ("[wiadomość zaszyfrowana, a ten komputer nie ma klucza szyfrowania]", false);
        try
        {
            var sender = E2E.SenderKid(body) ?? throw new CryptographicException("zła koperta");
            var keys = await KeysOf(c, [from]);
            var senderKey = keys[from].FirstOrDefault(x => x.Kid == sender);
            // The cached list may predate a newly registered sender device, so an unknown kid is
            // retried once with a forced fetch.
            if (senderKey == null) { senderKey = (await KeysOf(c, [from], true))[from].FirstOrDefault(x => x.Kid == sender); }
            if (senderKey == null) throw new CryptographicException("nieznane urządzenie nadawcy");
            await _lock.WaitAsync();
            try
            {
                var pins = LoadPins();
                // Pins are keyed by number and kid, for example "12345_3", and store the base64
                // public key.
                string key = $"{from}_{senderKey.Kid}", b64 = Convert.ToBase64String(senderKey.Pub);
                // A different key for an already pinned device is rejected before Open is tried;
                // the same key passes.
                if (pins.TryGetValue(key, out var old) && old != b64)
                    throw new CryptographicException("klucz nadawcy się zmienił (możliwy atak): odrzucono");
                // old is null only when no pin existed, so the file is written only on first
                // sight.
                if (old == null)
                {
                    pins[key] = b64;
                    File.WriteAllText(PinFile, JsonSerializer.Serialize(pins));
                }
            }
            finally { _lock.Release(); }
            return (Encoding.UTF8.GetString(E2E.Open(body, _kid, _priv, senderKey.Pub)), true);
        }
        catch (Exception ex)
        {
            // Every failure, including server errors, becomes bracketed text with the exception
            // message, marked as not sealed.
            return ("[nie można odszyfrować: " + ex.Message + "]", false);
        }
    }

    /// <summary>Odciski adresata do porownania przez telefon ("urzadzenie N: odcisk")</summary>
    public static async Task<List<string>> Fingerprints(Conn c, long peer)
    {
        var lines = new List<string>();
        // A forced fetch shows the peer's current devices; each fingerprint is computed from this
        // computer's public key and the peer's.
        if (_pub == null) return lines;
        var keys = await KeysOf(c, [peer], true);
        foreach (var k in keys[peer])
            lines.Add((k.Label == "" ? "urządzenie " + k.Kid : k.Label) + ": " + E2E.Fingerprint(_pub, k.Pub));
        return lines;
    }
}
