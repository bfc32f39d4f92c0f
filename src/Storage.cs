/*
 * What the program keeps on this computer, in the per-user data folder: the server certificate
 * pins, the settings and the local chat history, one file per account and conversation.
 */
using System.IO;
using System.Text.Json;

namespace GGMessenger;

/// <summary>Folder danych użytkownika i odciski certyfikatów serwerów widziane za pierwszym razem.</summary>
public static class PinStore
{
    /// <summary>
    /// Created on every access, like the avatar folder under it.
    /// </summary>
    public static string Dir
    {
        get
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GGMessenger");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    static string PinFile => Path.Combine(Dir, "server_pins.json");

    /// <summary>True when the hash is the one pinned for this server, or the first one seen (then
    /// pinned); false for a different certificate.</summary>
    public static bool Check(string server, byte[] certSha256)
    {
        string hex = BitConverter.ToString(certSha256).Replace("-", "");
        lock (typeof(PinStore))
        {
            Dictionary<string, string> pins;
            // A file that cannot be read now fails this check instead of counting as empty.
            try { pins = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PinFile)) ?? []; }
            catch (Exception e) when (e is FileNotFoundException or JsonException) { pins = []; }
            if (pins.TryGetValue(server, out var old)) return old == hex;
            pins[server] = hex;
            File.WriteAllText(PinFile, JsonSerializer.Serialize(pins));
            return true;
        }
    }
}

/// <summary>Ustawienia programu, zapisywane jako JSON w folderze danych.</summary>
public class Settings
{
    public string Server { get; set; } = "localhost:5222";
    public long LastNum { get; set; }
    public Dictionary<string, string> Aliases { get; set; } = [];
    public bool Sounds { get; set; } = true;
    public bool SendTyping { get; set; } = true;
    public bool SaveHistory { get; set; } = true;
    public bool Balloons { get; set; } = true;
    public bool TrayOnClose { get; set; } = true;
    public bool TrayHintShown { get; set; }
    /// <summary>0 = wyłączone, 1 = pytaj przed pobraniem, 2 = pobieraj i pytaj, 3 = instaluj przy zamknięciu.</summary>
    public int UpdateMode { get; set; } = 1;
    public string NotifiedVersion { get; set; } = "";

    static string FileName => Path.Combine(PinStore.Dir, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FileName)) ?? new(); }
        catch { return new(); }
    }

    public void Save() => File.WriteAllText(FileName, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Nazwa nadana przez użytkownika albo sam numer.</summary>
    public string NameOf(long num) => Aliases.TryGetValue(num.ToString(), out var a) && a != "" ? a : num.ToString();
}

/// <summary>Jedna zapisana wiadomość; T to czas w milisekundach Unix.</summary>
public sealed record HistRec(long T, string Who, bool Mine, string Text, bool Secure = false);

/// <summary>Historia rozmów na tym komputerze: plik JSON-lines na konto i rozmowę (ujemny numer to grupa).</summary>
public static class History
{
    public static bool Enabled { get; set; }

    static string DirOf(long me) => Path.Combine(PinStore.Dir, "history", me.ToString());
    static string FileOf(long me, long peer) => Path.Combine(DirOf(me), peer + ".jsonl");

    public static void Append(long me, long peer, HistRec rec)
    {
        if (!Enabled) return;
        lock (typeof(History))
        {
            Directory.CreateDirectory(DirOf(me));
            File.AppendAllText(FileOf(me, peer), JsonSerializer.Serialize(rec) + "\n");
        }
    }

    /// <summary>The last max records, oldest first; lines that do not parse are skipped.</summary>
    public static List<HistRec> Load(long me, long peer, int max)
    {
        string f = FileOf(me, peer);
        if (!File.Exists(f)) return [];
        List<HistRec> all = [];
        foreach (string line in File.ReadAllLines(f))
            try { if (JsonSerializer.Deserialize<HistRec>(line) is { } r) all.Add(r); } catch (JsonException) { }
        return all.Skip(Math.Max(0, all.Count - max)).ToList();
    }

    /// <summary>Rozmowy zapisane dla tego konta.</summary>
    public static IReadOnlyList<long> Peers(long me)
    {
        if (!Directory.Exists(DirOf(me))) return [];
        return Directory.GetFiles(DirOf(me), "*.jsonl")
            .Select(f => long.TryParse(Path.GetFileNameWithoutExtension(f), out long n) ? n : 0)
            .Where(n => n != 0).ToList();
    }

    public static void Clear(long me)
    {
        lock (typeof(History))
            if (Directory.Exists(DirOf(me))) Directory.Delete(DirOf(me), true);
    }
}
