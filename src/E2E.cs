/*
 * Implements the message envelope and the file sealing built on it. Seal draws a random message
 * key and one ephemeral key per recipient. SealWith wraps the message key for each recipient with
 * a pad derived from two X25519 agreements, encrypts the text with AES-CTR and appends a truncated
 * HMAC over header and ciphertext. Open finds the entry with the caller's key id, rebuilds the
 * same pad from the mirrored agreements, and checks the tag before it decrypts. Files reuse the
 * same subkeys without a header, and Fingerprint turns two public keys into a short code that does
 * not depend on their order.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace GGMessenger;

/// <summary>
/// Koperta rozmów <c>ggm-e2e1</c>: treść szyfrowana AES-CTR kluczem
/// wiadomości i uwierzytelniona 16 bajtami HMAC-SHA256, a klucz wiadomości
/// owinięty osobno dla każdego odbiorcy kluczem wyprowadzonym z dwóch X25519
/// (efemeryczny klucz wpisu i statyczny klucz nadawcy). Koperta to zwykły
/// tekst z prefiksem i Base64. X25519 liczone na BigInteger, bez
/// właściwości stałoczasowych.
/// </summary>
public static class E2E
{
    public const string Prefix = "ggm-e2e1:";

    /// <summary>Największa obsługiwana liczba odbiorców; więcej
    /// wpisów jest odrzucane błędem.</summary>
    public const int MaxEntries = 24;

    /// <summary>
    /// 32 symbols, so each 5-bit group of the fingerprint hash selects one character.
    /// </summary>
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    // ── Ciało 2^255-19 ──────────────────────────────

    static readonly BigInteger P = (BigInteger.One << 255) - 19;
    /// <summary>
    /// BigInteger % keeps the sign of the dividend, so adding P and reducing again maps negatives
    /// into [0, P); e.g. -3 becomes P-3.
    /// </summary>
    static BigInteger Mod(BigInteger a) => ((a % P) + P) % P;
    /// <summary>
    /// Inverse by Fermat's little theorem, a^(P-2) mod P, valid because P is prime.
    /// </summary>
    static BigInteger Inv(BigInteger a) => BigInteger.ModPow(a, P - 2, P);

    /// <summary>X25519 wg RFC 7748 (ladder Montgomery'ego);
    /// dla danego klucza dwie strony dojdą do tego samego</summary>
    public static byte[] X25519(byte[] k, byte[] u)
    {
        // Clamping works on a copy so the caller's key is untouched: the low three bits are
        // cleared, bit 255 is cleared and bit 254 is set, so the ladder starts at bit 254.
        var kk = (byte[])k.Clone();
        kk[0] &= 248;
        kk[31] = (byte)((kk[31] & 127) | 64);
        var uu = (byte[])u.Clone();
        // The top bit of the input coordinate is ignored before it is read as a little-endian
        // number.
        uu[31] &= 127;
        var x1 = Mod(new BigInteger([.. uu, 0]));

        BigInteger x2 = 1, z2 = 0, x3 = x1, z3 = 1;
        // Swaps are deferred: the pairs are exchanged only when the current key bit differs from
        // the previous one, and swap then holds the current bit for the next step and for the
        // final swap after the loop.
        var swap = 0;
        for (var t = 254; t >= 0; t--)
        {
            var kt = (kk[t >> 3] >> (t & 7)) & 1;
            swap ^= kt;
            if (swap == 1)
            {
                (x2, x3) = (x3, x2);
                (z2, z3) = (z3, z2);
            }
            swap = kt;
            var a = Mod(x2 + z2);
            var aa = Mod(a * a);
            var b = Mod(x2 - z2);
            var bb = Mod(b * b);
            var e = Mod(aa - bb);
            var c = Mod(x3 + z3);
            var d = Mod(Mod(x3 - z3) * a);
            var da = Mod(c * b);
            var cb = Mod(d + da);
            x3 = Mod(cb * cb);
            var dd = Mod(d - da);
            z3 = Mod(x1 * Mod(dd * dd));
            x2 = Mod(aa * bb);
            z2 = Mod(e * Mod(aa + 121665 * e));
        }

        if (swap == 1)
        {
            (x2, x3) = (x3, x2);
            (z2, z3) = (z3, z2);
        }
        // Converts back to a single coordinate by dividing by z2.
        var res = Mod(x2 * Inv(z2));
        // ToByteArray drops high zero bytes, so the value is copied into a zeroed 32-byte buffer;
        // a 31-byte result gets a zero last byte and keeps its fixed little-endian width.
        var b32 = res.ToByteArray(isUnsigned: true, isBigEndian: false);
        var outb = new byte[32];
        Array.Copy(b32, outb, Math.Min(32, b32.Length));
        return outb;
    }

    public static byte[] PublicKey(byte[] priv)
    {
        var bp = new byte[32];
        // Base point u = 9 in little-endian form.
        bp[0] = 9;
        return X25519(priv, bp);
    }

    public static byte[] NewPrivateKey() => RandomNumberGenerator.GetBytes(32);

    // HMAC-SHA256 po kolejnych częściach.

    static byte[] Hmac(byte[] key, params byte[][] parts)
    {
        using var h = new HMACSHA256(key);
        // Feeding the parts one by one gives the same tag as HMAC over their concatenation; no
        // lengths or separators are added.
        foreach (var p in parts)
            h.TransformBlock(p, 0, p.Length, null, 0);
        h.TransformFinalBlock([], 0, 0);
        return h.Hash!;
    }

    /// <summary>
    /// Both agreements and the ephemeral, recipient and sender public keys go in a fixed order that
    /// Open repeats exactly.
    /// </summary>
    static byte[] WrapKey(byte[] dh1, byte[] dh2, byte[] e, byte[] r, byte[] s) =>
        Hmac(Encoding.UTF8.GetBytes("ggm-e2e1-wrap"), dh1, dh2, e, r, s);

    // AES-CTR z licznikiem od zera (big-endian).
    static byte[] Ctr(byte[] key16, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = key16;
        var block = new byte[16];
        var ks = new byte[16];
        var outb = new byte[data.Length];
        for (var off = 0; off < data.Length; off += 16)
        {
            // Each keystream block is the AES encryption of the counter block; a short last block
            // uses only n bytes, e.g. 20 bytes of data take one full block and 4 bytes of the
            // next. Empty data gives an empty result.
            aes.EncryptEcb(block, ks, PaddingMode.None);
            var n = Math.Min(16, data.Length - off);
            for (var i = 0; i < n; i++)
                outb[off + i] = (byte)(data[off + i] ^ ks[i]);
            // Increments the 16-byte counter as a big-endian number, carrying leftward while a
            // byte wraps to zero.
            for (var i = 15; i >= 0 && ++block[i] == 0; i--)
            { }
        }

        return outb;
    }

    static void PutUInt(byte[] b, int off, uint v)
    {
        b[off] = (byte)(v >> 24);
        b[off + 1] = (byte)(v >> 16);
        b[off + 2] = (byte)(v >> 8);
        b[off + 3] = (byte)v;
    }

    static uint GetUInt(byte[] b, int off) =>
        ((uint)b[off] << 24) | ((uint)b[off + 1] << 16) | ((uint)b[off + 2] << 8) | b[off + 3];

    /// <summary>Adresat koperty (<paramref name="Pub"/> to jego
    /// statyczny, 32 bajty): tylko ten wpis odszyfruje.</summary>
    public sealed record Recipient(uint Kid, byte[] Pub);

    /// <summary>Czy tekst jest kopertą <c>ggm-e2e1</c>.</summary>
    public static bool IsEnvelope(string body) =>
        body.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Zakłada kopertę na tekst <paramref name="plain"/>
    /// dla listy odbiorców, z losowym kluczem wiadomości i losowymi
    /// kluczami efemerycznymi.</summary>
    public static string Seal(uint senderKid, byte[] senderPriv,
        IList<Recipient> rs, byte[] plain) =>
        SealWith(senderKid, senderPriv, rs, plain,
            RandomNumberGenerator.GetBytes(32),
            [.. rs.Select(_ => NewPrivateKey())]);

    /// <summary>Wersja z kluczem wiadomości i kluczami efemerycznymi
    /// podanymi z zewnątrz, np. do testów wektorowych.</summary>
    public static string SealWith(uint senderKid, byte[] senderPriv,
        IList<Recipient> rs, byte[] plain, byte[] km, byte[][] eph)
    {
        // The count must fit the single header byte, and eph needs at least as many keys as there
        // are recipients.
        if (rs.Count == 0 || rs.Count > MaxEntries)
            throw new CryptographicException("Zła liczba odbiorców.");
        var sPub = PublicKey(senderPriv);
        // Layout: version byte, sender key id (4 bytes big-endian), entry count, then 68 bytes per
        // recipient (key id, ephemeral public key, wrapped message key); e.g. 3 recipients give 6
        // + 204 = 210 bytes.
        var header = new byte[6 + (68 * rs.Count)];
        header[0] = 1;
        PutUInt(header, off: 1, senderKid);
        header[5] = (byte)rs.Count;
        for (var i = 0; i < rs.Count; i++)
        {
            var ePub = PublicKey(eph[i]);
            // The sender uses its ephemeral and static private keys against the recipient's public
            // key; Open reaches the same two secrets from the recipient's private key and the
            // ephemeral and sender public keys.
            var wrap = WrapKey(X25519(eph[i], rs[i].Pub), X25519(senderPriv, rs[i].Pub),
                ePub, rs[i].Pub, sPub);
            var o = 6 + (68 * i);
            PutUInt(header, o, rs[i].Kid);
            Array.Copy(ePub, 0, header, o + 4, 32);
            // Wrapping is a XOR with the 32-byte pad, so XOR with the same pad in Open restores
            // km.
            for (var j = 0; j < 32; j++)
                header[o + 36 + j] = (byte)(km[j] ^ wrap[j]);
        }

        // Encryption and MAC keys are separate HMACs of km under different labels; the encryption
        // key is cut to 16 bytes.
        var enc = Hmac(km, Encoding.UTF8.GetBytes("ggm-e2e1-enc"))[..16];
        var ct = Ctr(enc, plain);
        // The tag covers the whole header and the ciphertext, so altering any entry, the sender id
        // or the count fails the check for every recipient.
        var mac = Hmac(Hmac(km, Encoding.UTF8.GetBytes("ggm-e2e1-mac")), header, ct)[..16];
        return Prefix + Convert.ToBase64String([.. header, .. ct, .. mac]);
    }

    static byte[]? Decode(string body)
    {
        if (!IsEnvelope(body))
            return null;
        try
        {
            // Both a wrong prefix and invalid Base64 end as null, so callers see them as one
            // failure.
            return Convert.FromBase64String(body[Prefix.Length..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Klucz nadawcy z koperty, bez otwierania:
    /// po to, by wiedzieć, którego odcisku szukać w ustawieniach.</summary>
    public static uint? SenderKid(string body)
    {
        var raw = Decode(body);
        // Bytes 1–4 are read without any tag check, so the id only serves to pick a key.
        return raw is { Length: >= 6 } ? GetUInt(raw, 1) : null;
    }

    /// <summary>Otwiera kopertę wpisem dla <paramref name="myKid"/>;
    /// <paramref name="senderPub"/> to statyczny klucz nadawcy, bez którego
    /// nie da się sprawdzić, czy koperta nie wyszła spod innego klucza.</summary>
    public static byte[] Open(string body, uint myKid, byte[] myPriv, byte[] senderPub)
    {
        var raw = Decode(body);
        if (raw == null || raw.Length < 6 + 16 || raw[0] != 1)
            throw new CryptographicException("Zła koperta.");
        var n = raw[5];
        // Derived from the count byte; e.g. n = 2 puts the ciphertext start at 142 and its end 16
        // bytes before the end, so it may be empty.
        var encEnd = 6 + (68 * n);
        if (n == 0 || raw.Length < encEnd + 16)
            throw new CryptographicException("Zła koperta.");
        var header = raw[..encEnd];
        var ct = raw[encEnd..^16];
        var gotMac = raw[^16..];
        var myPub = PublicKey(myPriv);
        for (var i = 0; i < n; i++)
        {
            var o = 6 + (68 * i);
            // Only the first entry with this key id is used: it either returns or throws, so later
            // entries with the same id are never tried.
            if (GetUInt(header, o) != myKid)
                continue;
            var ePub = header[(o + 4)..(o + 36)];
            var wrapped = header[(o + 36)..(o + 68)];
            var wrap = WrapKey(X25519(myPriv, ePub), X25519(myPriv, senderPub),
                ePub, myPub, senderPub);
            var km = new byte[32];
            for (var j = 0; j < 32; j++)
                km[j] = (byte)(wrapped[j] ^ wrap[j]);
            // A wrong senderPub gives a different pad and thus a wrong km, which shows up here as
            // a tag mismatch.
            var want = Hmac(Hmac(km, Encoding.UTF8.GetBytes("ggm-e2e1-mac")), header, ct)[..16];
            // Compared in constant time and before any decryption, so a bad tag releases no
            // plaintext.
            if (!CryptographicOperations.FixedTimeEquals(want, gotMac))
                throw new CryptographicException(
                    "Zły znacznik: koperta podmieniona albo klucz nadawcy się nie zgadza.");
            var enc = Hmac(km, Encoding.UTF8.GetBytes("ggm-e2e1-enc"))[..16];
            return Ctr(enc, ct);
        }

        throw new CryptographicException("Brak wpisu dla tego urządzenia.");
    }

    /// <summary>Losowy klucz pliku (32 bajty).</summary>
    public static byte[] NewFileKey() => NewPrivateKey();

    // ── Pliki ──────────────────────────────────────
    /// <summary>Plik jako sam blob: AES-CTR i 16 bajtów HMAC, bez nagłówka.</summary>
    public static byte[] SealFile(byte[] key, byte[] plain)
    {
        // Same label-derived subkeys as messages, but the tag covers only the ciphertext.
        var ct = Ctr(Hmac(key, Encoding.UTF8.GetBytes("ggm-e2e1-enc"))[..16], plain);
        return [.. ct,
            .. Hmac(Hmac(key, Encoding.UTF8.GetBytes("ggm-e2e1-mac")), ct)[..16]];
    }

    public static byte[] OpenFile(byte[] key, byte[] blob)
    {
        // A blob of exactly 16 bytes is only a tag and opens to an empty array.
        if (blob.Length < 16)
            throw new CryptographicException("Za krótki plik.");
        var ct = blob[..^16];
        if (!CryptographicOperations.FixedTimeEquals(
                Hmac(Hmac(key, Encoding.UTF8.GetBytes("ggm-e2e1-mac")), ct)[..16],
                blob[^16..]))
            throw new CryptographicException("Zły znacznik pliku: plik uszkodzony albo podmieniony.");
        return Ctr(Hmac(key, Encoding.UTF8.GetBytes("ggm-e2e1-enc"))[..16], ct);
    }

    /// <summary>
    /// URL-safe Base64 without padding; a 32-byte key becomes 43 characters.
    /// </summary>
    public static string KeyToToken(byte[] key) =>
        Convert.ToBase64String(key).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[]? KeyFromToken(string t)
    {
        try
        {
            // Adds back one '=', the padding that a 43-character token of a 32-byte key needs;
            // other lengths fail to parse or fail the length test and give null.
            var b = Convert.FromBase64String(t.Replace('-', '+').Replace('_', '/') + "=");
            return b.Length == 32 ? b : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Wspólny odcisk pary kluczy: 12 znaków w grupach po 4,
    /// obie strony widzą go tak samo.</summary>
    public static string Fingerprint(byte[] a, byte[] b)
    {
        // Orders the keys by their first differing byte so both sides hash the same concatenation;
        // equal keys hash a then b.
        var aFirst = false;
        for (var i = 0; i < 32; i++)
        {
            if (a[i] != b[i])
            {
                aFirst = a[i] > b[i];
                break;
            }
        }

        var h = SHA256.HashData(
            (aFirst ? b.Concat(a).ToArray() : a.Concat(b).ToArray()));
        // The first 8 hash bytes form a big-endian 64-bit number.
        ulong v = 0;
        for (var i = 0; i < 8; i++)
            v = (v << 8) | h[i];
        var sb = new StringBuilder();
        for (var i = 0; i < 12; i++)
        {
            if (i > 0 && i % 4 == 0)
                sb.Append('-');
            // Character i takes bits 59−5i to 63−5i, so twelve characters use the top 60 bits; a
            // dash before characters 4 and 8 gives XXXX-XXXX-XXXX.
            sb.Append(Alphabet[(int)((v >> (59 - (5 * i))) & 31)]);
        }

        return sb.ToString();
    }
}
