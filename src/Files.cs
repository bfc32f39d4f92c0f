/*
 * Sends and fetches file attachments through the server in 256 KiB chunks (file_put, file_get).
 * A downloaded file is opened with its key when the attachment carries one and kept under
 * PinStore.Dir/files/<fid>/, the same place the sender writes its own copy, so a second look
 * needs no download. PrepareImage shrinks a picture that is too big to send and re-encodes it as
 * JPEG.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json;

namespace GGMessenger;

// Załączniki: wysyłanie i pobieranie kawałkami, lokalna kopia pliku, zmniejszanie zdjęć.
public static class Files
{
    const int Chunk = 256 * 1024;
    public const int Limit = 8388608;      // ten sam limit, który sprawdza ChatForm
    const int MaxSide = 2048;

    public static bool IsImageName(string name) =>
        Path.GetExtension(name).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp";

    // Za duże zdjęcie: najwyżej 2048 px na boku (proporcje bez zmian), JPEG; w razie potrzeby jeszcze mniejsze.
    public static (byte[], string) PrepareImage(byte[] data, string name)
    {
        Image src;
        try { src = Image.FromStream(new MemoryStream(data)); }
        catch (Exception) { return (data, name); }    // to nie jest obraz, który da się odczytać
        using (src)
        {
            int side = Math.Max(src.Width, src.Height);
            if (data.Length <= Limit && side <= MaxSide) return (data, name);
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using EncoderParameters q = new(1);
            q.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
            double scale = Math.Min(1.0, (double)MaxSide / side);
            while (true)
            {
                int w = Math.Max(1, (int)(src.Width * scale)), h = Math.Max(1, (int)(src.Height * scale));
                using Bitmap bmp = new(w, h);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);   // JPEG nie ma przezroczystości
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(src, 0, 0, w, h);
                }
                using MemoryStream ms = new();
                bmp.Save(ms, jpeg, q);
                if (ms.Length <= Limit || w <= 64 && h <= 64)
                    return (ms.ToArray(), Path.ChangeExtension(name, ".jpg"));
                scale *= 0.75;
            }
        }
    }

    public static string PathFor(Attach a)
    {
        string dir = Path.Combine(PinStore.Dir, "files", a.Fid);
        Directory.CreateDirectory(dir);
        string safe = string.Join("_", a.Name.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(dir, safe);
    }

    // Wysyła plik kawałkami; pusty plik to jeden pusty kawałek. Zwraca identyfikator pliku na serwerze.
    public static async Task<string> UploadAsync(Conn conn, long peer, string name, byte[] data, Action<long, long> progress)
    {
        string fid = "";
        int off = 0;
        do
        {
            int n = Math.Min(Chunk, data.Length - off);
            JsonElement r = await conn.CallAsync(new()
            {
                ["cmd"] = "file_put", ["to"] = peer, ["name"] = name, ["size"] = data.Length,
                ["off"] = off, ["data"] = data.AsSpan(off, n).ToArray(), ["fid"] = fid,
            });
            if (!J.Ok(r)) throw new InvalidOperationException(J.Str(r, "err"));
            fid = J.Str(r, "fid");
            off += n;
            if (data.Length > 0) progress(off, data.Length);    // przy 0 wołający dzieliłby przez zero
        } while (off < data.Length);
        return fid;
    }

    // Ścieżka do lokalnej kopii; gdy jej nie ma, pobiera plik, otwiera go kluczem z załącznika i zapisuje.
    public static async Task<string> DownloadAsync(Conn conn, Attach a, Action<long, long>? progress = null)
    {
        string path = PathFor(a);
        if (File.Exists(path)) return path;
        using MemoryStream blob = new();
        long total = a.Size;
        while (blob.Length < total)
        {
            long off = blob.Length;
            JsonElement r = await conn.CallAsync(new()
            {
                ["cmd"] = "file_get", ["fid"] = a.Fid, ["off"] = off, ["len"] = (int)Math.Min(Chunk, total - off),
            });
            if (!J.Ok(r)) throw new InvalidOperationException(J.Str(r, "err"));
            if (J.Num(r, "size") > 0) total = J.Num(r, "size");
            byte[] part = r.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String ? d.GetBytesFromBase64() : [];
            if (part.Length == 0) throw new InvalidOperationException("Plik na serwerze jest niepełny.");
            blob.Write(part, 0, part.Length);
            progress?.Invoke(blob.Length, total);
        }
        byte[] plain = blob.ToArray();
        if (a.Key != "")
        {
            byte[] key = E2E.KeyFromToken(a.Key) ?? throw new InvalidOperationException("Zły klucz załącznika.");
            plain = E2E.OpenFile(key, plain);
        }
        string tmp = Path.Combine(Path.GetDirectoryName(path)!, Path.GetRandomFileName() + ".tmp");
        await File.WriteAllBytesAsync(tmp, plain);
        if (File.Exists(path)) File.Delete(tmp);    // równoległe pobieranie tego samego pliku już skończyło
        else File.Move(tmp, path);
        return path;
    }
}
