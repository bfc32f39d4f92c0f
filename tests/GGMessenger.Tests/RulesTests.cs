/*
 * Calls the lower layers directly, without going through the windows. Plain values go into
 * encryption, token, emoji, version, image and history helpers. Tests needing the network start a
 * local server with numbered test users and connect either through Peer or through a bare Conn.
 * E2ESession, PinStore and History keep state in files between calls, so some tests write or clear
 * that state themselves.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GGMessenger.Tests;

// The rules the jobs rest on: encryption, attachment tokens, emoji codes, call notes, versions,
// files and history, and the connection itself.
[Collection("app")]
public class RulesTests
{
    /// <summary>
    /// These Hex helpers parse two characters per byte, dropping an odd trailing character. They
    /// print lowercase hex with no separators, for comparing against fixed vectors.
    /// </summary>
    static byte[] Hex(string h) => Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();
    static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();

    [Fact]
    public void X25519GivesTheRfc7748Vectors()
    {
        // These are two fixed known-answer pairs of scalar and u-coordinate, compared as lowercase
        // hex.
        Assert.Equal("c3da55379de9c6908e94ea4df28d084f32eccf03491c71f754b4075577a28552",
            Hex(E2E.X25519(Hex("a546e36bf0527c9d3b16154b82465edd62144c0ac1fc5a18506a2244ba449ac4"), Hex("e6db6867583030db3594c1a424b15f7c726624ec26b3353b10a903a6d0ab1c4c"))));
        Assert.Equal("95cbde9476e8907d7aade45cb4b873f88b595a68799fa152e6f8f7647aac7957",
            Hex(E2E.X25519(Hex("4b66e9d4d1b4673c5ad22691957d6af5c11b6421e0ea01d42ca4169e7918ba0d"), Hex("e5210f12786811d3f4b7959d0538ae2c31dbe7106fc03c3efc4cd549c715a493"))));
        // A 32-byte little-endian 9 is the curve's base point, so this multiplies the base point
        // by the scalar 9.
        byte[] nine = new byte[32]; nine[0] = 9;
        Assert.Equal("422c8e7a6227d7bca1350b3e2bb7279f7897b87bb6854b783c60e80311ae3079", Hex(E2E.X25519(nine, nine)));
    }

    [Fact]
    public void EnvelopeOpensForEachDeviceAndRefusesAChangedByteOrAnotherSender()
    {
        byte[] s = E2E.NewPrivateKey(), d1 = E2E.NewPrivateKey(), d2 = E2E.NewPrivateKey();
        // One envelope is sealed under sender key id 7 for two device keys, ids 1 and 2. Each
        // device opens it with its own private key and the sender's public key.
        string env = E2E.Seal(7, s, [new(1, E2E.PublicKey(d1)), new(2, E2E.PublicKey(d2))], Encoding.UTF8.GetBytes("cześć"));
        Assert.True(E2E.IsEnvelope(env));
        Assert.Equal(7u, E2E.SenderKid(env));
        Assert.Equal("cześć", Encoding.UTF8.GetString(E2E.Open(env, 1, d1, E2E.PublicKey(s))));
        Assert.Equal("cześć", Encoding.UTF8.GetString(E2E.Open(env, 2, d2, E2E.PublicKey(s))));
        byte[] raw = Convert.FromBase64String(env.Substring(E2E.Prefix.Length));
        // This flips the lowest bit of the byte 20 from the end of the decoded envelope, and Open
        // must then throw rather than return altered text.
        raw[raw.Length - 20] ^= 1;
        Assert.Throws<CryptographicException>(() => E2E.Open(E2E.Prefix + Convert.ToBase64String(raw), 1, d1, E2E.PublicKey(s)));
        // A wrong sender public key must throw, and so must a device id (3) that is not among the
        // recipients.
        Assert.Throws<CryptographicException>(() => E2E.Open(env, 1, d1, E2E.PublicKey(E2E.NewPrivateKey())));
        Assert.Throws<CryptographicException>(() => E2E.Open(env, 3, d1, E2E.PublicKey(s)));
    }

    [Fact]
    public void UnsealPinsTheSenderKeyAndRefusesAChangedOne()
    {
        using Server srv = new(2);
        using Peer me = new(srv, srv.Users[0]), other = new(srv, srv.Users[1]);
        // InitAsync fills MyPub and sets Ready; the registration and Seal below use MyPub.
        E2ESession.InitAsync(me.C, me.Num).Wait();
        Assert.True(E2ESession.Ready);
        byte[] priv = E2E.NewPrivateKey();
        // Each side registers a public key. The num the server returns serves as that key's id:
        // kid for the sender, mine for the receiver.
        uint kid = (uint)J.Num(other.Call("e2e_register", ("pub", Convert.ToBase64String(E2E.PublicKey(priv))), ("label", "B")), "num");
        var mine = J.Num(me.Call("e2e_register", ("pub", Convert.ToBase64String(E2ESession.MyPub!)), ("label", "A")), "num");
        string env = E2E.Seal(kid, priv, [new((uint)mine, E2ESession.MyPub!)], Encoding.UTF8.GetBytes("tajne"));
        // The first Unseal from this sender device pins its public key and reports the message as
        // secure.
        Assert.Equal(("tajne", true), E2ESession.Unseal(me.C, other.Num, env).Result);
        // The pin file now holds the key; a different pinned key for the same device is refused.
        string pins = Path.Combine(PinStore.Dir, "e2e_pins.json");
        var map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(pins))!;
        // Pins are keyed as peer number, underscore, key id. Writing an unrelated key there stands
        // for a sender key that has changed.
        map[$"{other.Num}_{kid}"] = Convert.ToBase64String(E2E.PublicKey(E2E.NewPrivateKey()));
        File.WriteAllText(pins, JsonSerializer.Serialize(map));
        // The same envelope now comes back as not secure, with a warning about the changed sender
        // key in its text.
        var (text, secure) = E2ESession.Unseal(me.C, other.Num, env).Result;
        Assert.False(secure);
        Assert.Contains("klucz nadawcy się zmienił", text);
    }

    [Fact]
    public void AttachTokenRoundTripsAndRefusesBadTokens()
    {
        string fid = new('a', 32), key = E2E.KeyToToken(E2E.NewFileKey());
        // Round trip through Build and Parse with a two-line caption and a name containing a slash
        // and non-ASCII letters. A trailing newline is added, and Parse must ignore it.
        var a = Attach.Parse(Attach.Build("opis\nna dwie linie", fid, 1040, true, "zdjęcie ł/ 1.png", key) + "\n")!;
        Assert.Equal((fid, 1040L, "image", "zdjęcie ł/ 1.png", "opis\nna dwie linie", key), (a.Fid, a.Size, a.Kind, a.Name, a.Caption, a.Key));
        // With a key present, PlainSize is Size minus 16, so 1040 becomes 1024.
        Assert.Equal(1024, a.PlainSize);
        // An empty caption with no key still parses, and Caption is the empty string.
        Assert.Equal("", Attach.Parse(Attach.Build("", fid, 5, false, "a.txt"))!.Caption);
        // Each of these is refused: text after the token on the same line, size 0, size 67108865
        // (one past 64 MiB), an uppercase fid, and an extra path segment after the name.
        Assert.Null(Attach.Parse("ggm://file/" + fid + "/5/file/a.txt coś dalej"));
        Assert.Null(Attach.Parse("ggm://file/" + fid + "/0/file/a.txt"));
        Assert.Null(Attach.Parse("ggm://file/" + fid + "/67108865/file/a.txt"));
        Assert.Null(Attach.Parse("ggm://file/" + fid.ToUpperInvariant() + "/5/file/a.txt"));
        Assert.Null(Attach.Parse("ggm://file/" + fid + "/5/file/a.txt/x"));
    }

    [Fact]
    public void EmojiSplitTakesTheLongestCodeAndKeepsWordEdges()
    {
        // Show brackets each part that Split recognised as an emoji and leaves plain text as it
        // is.
        static string Show(string t) => string.Concat(Emoji.Split(t).Select(p => p.Emoji == null ? p.Text : "[" + p.Text + "]"));
        var lol = Emoji.All.First(d => d.Codes.Contains("lol"));
        // lol matches only as a whole word. It is not matched inside alol or lolek, but it is
        // matched before an exclamation mark.
        Assert.Equal("[lol] alol lolek [lol]!", Show("lol alol lolek lol!"));
        Assert.Equal("[:/] http://x", Show(":/ http://x"));
        // The whole :-) is one code, not a shorter code followed by leftover characters.
        Assert.Equal("[:-)]", Show(":-)"));
        // Canon turns the colon-wrapped name form into the bracketed name.
        Assert.Equal("[" + lol.Name + "]", Emoji.Canon(":" + lol.Name + ":"));
    }

    [Fact]
    public void CallEndedNotesTellTheOutcome()
    {
        List<string> notes = [];
        // CallHost is created and driven on the UI thread, and its last constructor argument
        // receives each note text.
        App.OnUiThread(() =>
        {
            using CallHost host = new(null!, 1, n => "", (_, t) => notes.Add(t));
            // OnPage is private, so reflection feeds it ended messages as JSON strings.
            var onPage = typeof(CallHost).GetMethod("OnPage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            foreach (string info in new[] { "\"answered\":true,\"duration\":125", "\"missed\":true,\"dir\":\"in\"", "\"dir\":\"out\"", "\"dir\":\"in\"" })
                onPage.Invoke(host, ["{\"t\":\"ended\",\"info\":{\"peer\":5," + info + "}}"]);
        });
        // An answered 125 s call shows as 2:05. A missed incoming call is a missed call. An
        // outgoing call without an answer has no response. An incoming call that was not missed
        // counts as rejected.
        Assert.Equal(["Rozmowa głosowa, 2:05", "Nieodebrane połączenie", "Połączenie bez odpowiedzi", "Odrzucone połączenie"], notes);
    }

    [Fact]
    public void IsNewerComparesVersionsPartByPart()
    {
        // Parts compare as numbers, so 10 beats 9 even though 1.10 sorts before 1.9 as text.
        Assert.True(Updater.IsNewer("1.10.0", "1.9.9"));
        // Here the first part alone decides: 2 beats 1.
        Assert.True(Updater.IsNewer("2", "1.9"));
        // 1.0 against 1.0.0 is not newer, so a missing part counts as no greater than 0.
        Assert.False(Updater.IsNewer("1.0", "1.0.0"));
        // In the second part 2 is below 10, so 1.2.0 is not newer.
        Assert.False(Updater.IsNewer("1.2.0", "1.10"));
    }

    [Fact]
    public void PrepareImageShrinksABigPictureUnderTheLimit()
    {
        using Bitmap bmp = new(3000, 3000);
        Random r = new(1);
        // Random colours on every other pixel of every other row keep the picture from compressing
        // well, so shrinking has real work to do.
        for (int y = 0; y < 3000; y += 2) for (int x = 0; x < 3000; x += 2) bmp.SetPixel(x, y, Color.FromArgb(r.Next(256), r.Next(256), r.Next(256)));
        using MemoryStream ms = new();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
        var (data, name) = Files.PrepareImage(ms.ToArray(), "duży.bmp");
        // The 3000×3000 BMP comes back as data of at most 8,388,608 bytes (8 MiB), 2048 pixels
        // wide, with the extension changed to .jpg.
        Assert.True(data.Length <= 8_388_608);
        Assert.Equal("duży.jpg", name);
        using var back = Image.FromStream(new MemoryStream(data));
        Assert.Equal(2048, back.Width);
        byte[] small = [1, 2, 3];
        // Bytes that are not an image come back as the very same array instance.
        Assert.Same(small, Files.PrepareImage(small, "nie-obraz.png").Item1);
    }

    [Fact]
    public void DownloadsDecryptWithTheKeyAndRefuseAWrongTagOrHash()
    {
        using Server srv = new(2, "--update \"" + typeof(RulesTests).Assembly.Location + "\" --update-version 9.9.9");
        using Peer p = new(srv, srv.Users[0]);
        // The server was started offering this test assembly as update 9.9.9, which the last steps
        // of the test check.
        byte[] key = E2E.NewFileKey(), plain = Encoding.UTF8.GetBytes("zawartość pliku");
        byte[] blob = E2E.SealFile(key, plain);
        // The sealed blob is uploaded for the second user. The token carries its fid, its sealed
        // size and the file key.
        string fid = Files.UploadAsync(p.C, srv.Users[1], "a.txt", blob, (_, _) => { }).Result;
        var good = Attach.Parse(Attach.Build("", fid, blob.Length, false, "a.txt", E2E.KeyToToken(key)))!;
        // DownloadAsync returns a path whose file holds the decrypted bytes.
        Assert.Equal(plain, File.ReadAllBytes(Files.DownloadAsync(p.C, good).Result));
        // Flipping one bit of the first sealed byte makes decryption throw CryptographicException,
        // and no file is left at the attachment's path.
        blob[0] ^= 1;
        fid = Files.UploadAsync(p.C, srv.Users[1], "b.txt", blob, (_, _) => { }).Result;
        var bad = Attach.Parse(Attach.Build("", fid, blob.Length, false, "b.txt", E2E.KeyToToken(key)))!;
        var ex = Assert.Throws<AggregateException>(() => Files.DownloadAsync(p.C, bad).Wait());
        Assert.IsType<CryptographicException>(ex.InnerException);
        Assert.False(File.Exists(Files.PathFor(bad)));
        var info = Updater.CheckAsync(p.C).Result!;
        Assert.Equal("9.9.9", info.Version);
        // A replaced Sha256 makes the update download fail, while the real info yields a file
        // equal to the assembly.
        Assert.Throws<AggregateException>(() => Updater.DownloadAsync(p.C, info with { Sha256 = new string('0', 64) }, (_, _) => { }).Wait());
        Assert.Equal(File.ReadAllBytes(typeof(RulesTests).Assembly.Location), File.ReadAllBytes(Updater.DownloadAsync(p.C, info, (_, _) => { }).Result));
    }

    [Fact]
    public void HistoryKeepsTheLastRecordsOldestFirstAndNothingWhileDisabled()
    {
        // The current tick count serves as a user number that no earlier run has used, and -3
        // serves as the peer.
        long me = DateTime.UtcNow.Ticks, peer = -3;
        History.Enabled = false;
        // While saving is disabled, Append stores nothing.
        History.Append(me, peer, new HistRec(1, "Ja", true, "nie"));
        Assert.Empty(History.Load(me, peer, 10));
        History.Enabled = true;
        for (int i = 1; i <= 5; i++) History.Append(me, peer, new HistRec(i, "Ja", true, "w" + i));
        // After five appends, asking for 3 gives w3, w4 and w5: the newest three, oldest first.
        Assert.Equal(["w3", "w4", "w5"], History.Load(me, peer, 3).Select(h => h.Text));
        Assert.Equal([peer], History.Peers(me));
        // Clear(me) removes what was stored for this user.
        History.Clear(me);
        Assert.Empty(History.Load(me, peer, 10));
    }

    [Fact]
    public void ConnHoldsEarlyEventsInOrderMatchesInterleavedRepliesAndRefusesAnotherCertificate()
    {
        using Server srv = new(2);
        Peer.Befriend(srv, srv.Users[0], srv.Users[1]);
        using Peer a = new(srv, srv.Users[0]);
        // b is a bare Conn logged in by hand, so no event handler is attached while the first five
        // messages arrive.
        Conn b = Conn.ConnectAsync(srv.Address).Result;
        b.CallAsync(new() { ["cmd"] = "login", ["num"] = srv.Users[1], ["password"] = Server.Password(srv.Users[1]) }).Wait();
        for (int i = 0; i < 5; i++) a.Call("msg", ("to", srv.Users[1]), ("body", "m" + i), ("cid", i));
        // Nobody listened yet: the first listener gets what came before, in order.
        List<string> got = [];
        // The blocklist round trip completes after the five messages were sent, before the handler
        // below is added.
        Ui.Until(() => { b.CallAsync(new() { ["cmd"] = "blocklist" }).Wait(); return true; });
        // The first handler receives the held-back events in order and then the live ones. The
        // lock guards got because events arrive off the test thread.
        b.Event += e => { lock (got) if (J.Str(e, "ev") == "msg") got.Add(J.Str(e, "body")); };
        // sends is lazy: the spread inside WaitAll starts these 20 calls alongside the 20 file_put
        // calls on b.
        var sends = Enumerable.Range(5, 20).Select(i => a.C.CallAsync(new() { ["cmd"] = "msg", ["to"] = srv.Users[1], ["body"] = "m" + i, ["cid"] = i }));
        var puts = Enumerable.Range(0, 20).Select(i => b.CallAsync(new() { ["cmd"] = "file_put", ["to"] = srv.Users[0], ["name"] = "f", ["size"] = i + 1, ["off"] = 0, ["data"] = new byte[i + 1], ["fid"] = "" })).ToList();
        Task.WaitAll([.. sends, .. puts]);
        // Each file_put reply must match its own request. File i was sent with size i + 1 and must
        // read back with that size.
        for (int i = 0; i < 20; i++)
            Assert.Equal(i + 1, J.Num(b.CallAsync(new() { ["cmd"] = "file_get", ["fid"] = J.Str(puts[i].Result, "fid"), ["off"] = 0, ["len"] = 100 }).Result, "size"));
        Ui.Until(() => { lock (got) return got.Count == 25; }, what: "25 wiadomości");
        // All 25 messages, held-back and live, arrive once each and in sending order.
        Assert.Equal(Enumerable.Range(0, 25).Select(i => "m" + i), got);
        b.Dispose();
        // After Dispose, a call on b fails.
        Assert.Throws<AggregateException>(() => b.CallAsync(new() { ["cmd"] = "blocklist" }).Wait());
        // A certificate other than the pinned one is refused.
        using Server other = new(1);
        // A pin is stored for the new server's address before any connection. The certificate that
        // server presents differs from it, so ConnectAsync fails with AuthenticationException.
        PinStore.Check(other.Address, new byte[32]);
        var ex = Assert.Throws<AggregateException>(() => Conn.ConnectAsync(other.Address).Wait());
        Assert.IsType<AuthenticationException>(ex.InnerException);
        Assert.Contains("inny niż zapamiętany", ex.InnerException!.Message);
    }
}
