/*
 * Checks the server for a newer program (update_check), downloads it in 256 KiB chunks
 * (update_get) into PinStore.Dir/update/ and verifies its SHA-256. Apply moves the running
 * program file aside to "<exe>.old", copies the new one into its place and optionally starts it.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace GGMessenger;

// Aktualizacje programu z serwera: sprawdzenie, pobranie ze sprawdzeniem sumy, podmiana pliku programu.
public static class Updater
{
    const int Chunk = 256 * 1024;

    public sealed record Info(string Version, long Size, string Sha256);

    public static string CurrentVersion
    {
        get
        {
            Version? v = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    public static async Task<Info?> CheckAsync(Conn conn)
    {
        JsonElement r = await conn.CallAsync(new() { ["cmd"] = "update_check" });
        if (!J.Ok(r) || J.Str(r, "version") == "") return null;
        return new Info(J.Str(r, "version"), J.Num(r, "size"), J.Str(r, "sha256"));
    }

    // Porównanie część po części liczbowo: "1.10" > "1.9", brakujące części = 0, nieliczbowe = 0.
    public static bool IsNewer(string a, string b)
    {
        string[] x = a.Split('.'), y = b.Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long p = i < x.Length && long.TryParse(x[i], out long pa) ? pa : 0;
            long q = i < y.Length && long.TryParse(y[i], out long qb) ? qb : 0;
            if (p != q) return p > q;
        }
        return false;
    }

    public static async Task<string> DownloadAsync(Conn conn, Info info, Action<long, long> progress)
    {
        string dir = Path.Combine(PinStore.Dir, "update");
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "GGMessenger-" + info.Version + ".exe");
        using (FileStream fs = new(file, FileMode.Create, FileAccess.Write))
            while (fs.Length < info.Size)
            {
                long off = fs.Length;
                JsonElement r = await conn.CallAsync(new()
                {
                    ["cmd"] = "update_get", ["off"] = off, ["len"] = (int)Math.Min(Chunk, info.Size - off),
                });
                if (!J.Ok(r)) throw new InvalidOperationException(J.Str(r, "err"));
                byte[] part = r.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String ? d.GetBytesFromBase64() : [];
                if (part.Length == 0) throw new InvalidOperationException("Serwer przerwał wysyłanie aktualizacji.");
                fs.Write(part, 0, part.Length);
                progress(fs.Length, info.Size);
            }
        byte[] hash;
        using (FileStream fs = File.OpenRead(file))
        using (SHA256 sha = SHA256.Create())
            hash = sha.ComputeHash(fs);
        string hex = string.Concat(hash.Select(b => b.ToString("x2")));
        if (!string.Equals(hex, info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(file);
            throw new InvalidOperationException("Pobrany plik jest uszkodzony (suma SHA-256 się nie zgadza).");
        }
        return file;
    }

    // false: program nie działa z własnego pliku .exe (uruchomiono w nietypowy sposób) albo podmiana się nie udała.
    public static bool Apply(string file, bool now)
    {
        string? exe = Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrEmpty(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(exe)) return false;
        string old = exe + ".old";
        try
        {
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);    // działający plik da się przenieść, ale nie nadpisać
            File.Copy(file, exe, true);
            if (now) Process.Start(exe);
            return true;
        }
        catch (Exception)
        {
            // Puts the old program back when the copy failed after the move.
            try { if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe); } catch (Exception) { }
            return false;
        }
    }
}
