/*
 * The pieces around the windows: a one-line input dialog, short generated sounds, taskbar
 * flashing, and the tray icon with its menu and balloons. Sounds and flashing quietly do nothing
 * where the system lacks a sound device or the Win32 call (Mono on Linux).
 */
using System.Media;
using System.Runtime.InteropServices;

namespace GGMessenger;

/// <summary>Asks for one line of text; null means the user cancelled.</summary>
static class Prompt
{
    public static string? Ask(IWin32Window owner, string title, string label, string initial, int maxLength)
    {
        using var f = new XpForm { Text = title, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Resizable = false };
        int u = f.U;
        f.SetBodySize(u * 30, u * 9);
        var lbl = new Label { Text = label, AutoSize = false, Location = new(u, u), Size = new(u * 28, u * 2 + u / 2) };
        var box = new XpTextBox { Location = new(u, u * 3 + u / 2), Width = u * 28, MaxLength = maxLength, Text = initial };
        var ok = new XpButton { Text = "OK", DialogResult = DialogResult.OK, Size = new(u * 7, u * 2 + u / 2), Location = new(u * 14, u * 6) };
        var cancel = new XpButton { Text = "Anuluj", DialogResult = DialogResult.Cancel, Size = new(u * 7, u * 2 + u / 2), Location = new(u * 22, u * 6) };
        f.Body.Controls.AddRange([lbl, box, ok, cancel]);
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        f.Shown += (_, _) => { box.Inner.Focus(); box.Inner.SelectAll(); };
        return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}

/// <summary>Short tones built as 16-bit PCM WAV in memory and played on a background thread.</summary>
static class Sounds
{
    public static bool Enabled;
    public static void Message() => Play((880, 70), (1320, 110));
    public static void Online() => Play((660, 90), (990, 90), (1320, 120));

    private static void Play(params (int Hz, int Ms)[] notes)
    {
        // Without a sound card Mono's player never returns, so there is nothing to play on.
        if (!Enabled || Environment.OSVersion.Platform == PlatformID.Unix && !Directory.Exists("/dev/snd")) return;
        new Thread(() =>
        {
            try
            {
                using var ms = new MemoryStream(Wav(notes));
                using var p = new SoundPlayer(ms);
                p.PlaySync();
            }
            catch { } // brak karty dźwiękowej lub odtwarzacza: po cichu nic
        }) { IsBackground = true }.Start();
    }

    private static byte[] Wav((int Hz, int Ms)[] notes)
    {
        const int rate = 22050;
        var samples = new List<short>();
        foreach (var (hz, len) in notes)
        {
            int n = rate * len / 1000;
            for (int i = 0; i < n; i++)
            {
                // A short fade in and out at each note keeps it from clicking.
                double env = Math.Min(1.0, Math.Min(i, n - i) / (rate * 0.005));
                samples.Add((short)(Math.Sin(2 * Math.PI * hz * i / rate) * env * 8000));
            }
        }
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        int data = samples.Count * 2;
        w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(data);
        foreach (var v in samples) w.Write(v);
        w.Flush();
        return s.ToArray();
    }
}

/// <summary>Flashes a window's taskbar button until it is activated (user32 FlashWindowEx).</summary>
static class Flash
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }
    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO fi);

    public static void Window(Form f)
    {
        try
        {
            // FLASHW_ALL | FLASHW_TIMERNOFG: flash until the window comes to the foreground.
            var fi = new FLASHWINFO { hwnd = f.Handle, dwFlags = 3 | 12, uCount = uint.MaxValue };
            fi.cbSize = (uint)Marshal.SizeOf(fi);
            FlashWindowEx(ref fi);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}

/// <summary>The tray icon: its menu brings the main window back or exits, its text shows the
/// unread count, and a click on a message balloon opens that chat.</summary>
sealed class Tray : IDisposable
{
    private readonly Form _main;
    private readonly Func<int> _unread;
    private readonly NotifyIcon _icon;
    private readonly Icon _ico;
    private readonly Timer _timer = new() { Interval = 1000 };
    private long? _peer; // rozmowa z ostatniego dymka; null po podpowiedzi

    public Tray(Form main, Func<int> unread, Action<long> openChat, Action exit)
    {
        _main = main;
        _unread = unread;
        using (var bmp = Icons.Bmp(Ico.Logo, 16)) _ico = Icon.FromHandle(bmp.GetHicon());
        var menu = new ContextMenuStrip { Renderer = new ToolStripProfessionalRenderer(new XpColorTable()) };
        menu.Items.Add("Pokaż Gawędkę", null, (_, _) => ShowMain());
        menu.Items.Add("Zakończ", null, (_, _) => exit());
        _icon = new NotifyIcon { Icon = _ico, Text = "Gawędka", ContextMenuStrip = menu, Visible = true };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };
        _icon.BalloonTipClicked += (_, _) => { if (_peer is long p) openChat(p); };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    private void ShowMain()
    {
        _main.Show();
        _main.WindowState = FormWindowState.Normal;
        _main.Activate();
    }

    private void Refresh()
    {
        int n = _unread();
        string t = n > 0 ? "Gawędka — nieprzeczytane: " + n : "Gawędka";
        if (_icon.Text != t) _icon.Text = t;
    }

    public void Hint(string text)
    {
        _peer = null;
        _icon.ShowBalloonTip(10000, "Gawędka", text, ToolTipIcon.Info);
    }

    public void Balloon(long peer, string title, string text)
    {
        _peer = peer;
        _icon.ShowBalloonTip(5000, title, Emoji.Canon(text), ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _timer.Dispose();
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _ico.Dispose();
    }
}
