/*
 * Reads the emoticon list once from the embedded emoji/emoji.txt. Split breaks chat text into
 * plain runs and emoticon matches, and Canon turns matches into [name] text. Draw shows animated
 * frames from embedded PNG strips that are loaded on first use and cached. FrameAt picks the frame
 * from a millisecond clock.
 */
using System.Reflection;
using System.Text;

namespace GGMessenger;

/// <summary>Biblioteka emotek: paski PNG z klatkami 16x16 w osadzonych zasobach,
/// opisane w emoji.txt</summary>
public static class Emoji
{
    /// <summary>definicja emotki: wiersz emoji.txt (nazwa, fps, klatki, kody rozdzielone tabulatorami)</summary>
    public sealed record Def(string Name, int Fps, int Frames, string[] Codes);

    private static readonly List<Def> _all = [];
    /// <summary>
    /// Each definition adds its listed codes plus ":name:"; Load sorts the table longest first so
    /// Split can stop at the first match.
    /// </summary>
    private static readonly List<(string Code, Def Emoji)> _codes = []; // kod -> emotka
    private static readonly Dictionary<string, Bitmap> _strips = []; // nazwa -> pasek (wszystkie klatki)
    /// <summary>
    /// Set before reading, so loading is attempted at most once, even when the resource is missing.
    /// </summary>
    private static bool _loaded;

    public static IReadOnlyList<Def> All { get { Load(); return _all; } }

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("emoji/emoji.txt");
        if (s == null) return;
        using var r = new StreamReader(s, Encoding.UTF8);
        string? line;
        while ((line = r.ReadLine()) != null)
        {
            var p = line.Split('\t');
            // Lines with fewer than four tab-separated fields are skipped and extra fields are
            // ignored.
            if (p.Length < 4) continue;
            var d = new Def(p[0], int.Parse(p[1]), int.Parse(p[2]), p[3].Split(' ', StringSplitOptions.RemoveEmptyEntries));
            _all.Add(d);
            foreach (var c in d.Codes) _codes.Add((c, d));
            _codes.Add((":" + d.Name + ":", d));
        }
        // najdluzsze kody najpierw
        _codes.Sort((a, b) => b.Code.Length.CompareTo(a.Code.Length));
    }

    private static bool Alnum(char c) => char.IsLetterOrDigit(c);

    public readonly record struct Part(string Text, Def? Emoji);

    /// <summary>Dzieli tekst na fragmenty tekstowe i emotki</summary>
    public static List<Part> Split(string text)
    {
        Load();
        var parts = new List<Part>();
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            Def? hit = null;
            int len = 0;
            foreach (var (code, d) in _codes)
            {
                // A code that would run past the end of the text compares unequal.
                if (string.CompareOrdinal(text, i, code, 0, code.Length) != 0) continue;
                // kod zaczynajacy sie lub konczacy litera nie moze byc czescia slowa
                char first = code[0], last = code[^1];
                // With a code such as "lol", the "lol" inside "alol" does not match because the
                // preceding character is alphanumeric.
                if (Alnum(first) && i > 0 && Alnum(text[i - 1])) continue;
                int end = i + code.Length;
                // Only a trailing letter is checked this way, so a code ending in a digit or
                // symbol may be directly followed by letters.
                if (char.IsLetter(last) && end < text.Length && Alnum(text[end])) continue;
                if (code == ":/" && end < text.Length && text[end] == '/') continue; // :// to adres, nie buźka
                hit = d;
                len = code.Length;
                break; // posortowane po dlugosci: najdluzsze dopasowanie wygrywa
            }
            // Characters not starting a match collect into the current text run.
            if (hit == null) { sb.Append(text[i++]); continue; }
            if (sb.Length > 0) { parts.Add(new Part(sb.ToString(), null)); sb.Clear(); }
            // The emoticon part keeps the matched source text, so joining all parts' Text gives
            // back the input. For example, "hi :name: x" gives "hi ", the match and " x".
            parts.Add(new Part(text[i..(i + len)], hit));
            i += len;
        }
        if (sb.Length > 0) parts.Add(new Part(sb.ToString(), null));
        return parts;
    }

    /// <summary>Tekst historii i powiadomien: emotki jako [nazwa]</summary>
    public static string Canon(string text)
    {
        var sb = new StringBuilder();
        foreach (var p in Split(text))
            sb.Append(p.Emoji == null ? p.Text : "[" + p.Emoji.Name + "]");
        return sb.ToString();
    }

    /// <summary>Pasek klatek emotki, wczytany raz i trzymany w pamieci</summary>
    public static Bitmap Strip(Def d)
    {
        lock (_strips)
        {
            // Bitmaps are cached by name and kept for the life of the process, so callers must not
            // dispose the returned strip.
            if (_strips.TryGetValue(d.Name, out var hit)) return hit;
            using var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("emoji/emo_" + d.Name + ".png")!;
            using var src = new Bitmap(st);
            // A GDI+ bitmap needs its source stream for its lifetime; the copy stays valid after
            // the stream is disposed.
            var bmp = new Bitmap(src); // kopia niezalezna od strumienia
            _strips[d.Name] = bmp;
            return bmp;
        }
    }

    /// <summary>Klatka animacji w chwili ms</summary>
    public static int FrameAt(Def d, long ms)
    {
        // Single-frame or non-animated definitions always use frame 0, which also avoids a modulo
        // by zero.
        if (d.Frames <= 1 || d.Fps <= 0) return 0;
        // Integer math: with 10 fps and 4 frames, 1250 ms gives 12500/1000 = 12, and 12 % 4 = 0;
        // 1350 ms gives 13 % 4 = 1.
        return (int)(ms * d.Fps / 1000 % d.Frames);
    }

    /// <summary>Rysuje biezaca klatke emotki w prostokacie r</summary>
    public static void Draw(Graphics g, Def d, Rectangle r, long ms)
    {
        var strip = Strip(d);
        // The caller's interpolation and pixel offset are saved here and restored after drawing.
        var im = (g.InterpolationMode, g.PixelOffsetMode);
        // Nearest-neighbour scaling keeps the 16x16 frames sharp, and a half-pixel offset keeps
        // neighbouring frames from bleeding in at the edges.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        // Frame n occupies columns n*16 to n*16+15 of the strip.
        g.DrawImage(strip, r, FrameAt(d, ms) * 16, 0, 16, 16, GraphicsUnit.Pixel);
        (g.InterpolationMode, g.PixelOffsetMode) = im;
    }

}
