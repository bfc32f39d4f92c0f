/*
 * Shows the conversations this account has stored on disk: a list on the left, the chosen
 * conversation's last 1000 messages as plain text on the right. Opening a conversation goes
 * through the callback, so MainForm decides how the chat window comes up.
 */
namespace GGMessenger;

/// <summary>Historia rozmów zapisana na tym komputerze: lista rozmów i ich treść do przejrzenia.</summary>
public class HistoryForm : XpForm
{
    private readonly long _me;
    private readonly IReadOnlyList<long> _peers;
    private readonly Action<long> _open;
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
    private readonly TextBox _text = new()
    {
        Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Multiline = true, ReadOnly = true,
        ScrollBars = ScrollBars.Vertical, BackColor = Color.White,
    };

    public HistoryForm(long me, Settings settings, Func<long, string> titleOf, Action<long> open)
    {
        _me = me; _open = open;
        _peers = History.Peers(me);
        Resizable = true;
        Text = "Historia rozmów";
        StartPosition = FormStartPosition.CenterParent;
        int u = U;
        SetBodySize(u * 46, u * 28);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = u * 3, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(u / 2, u / 3, u / 2, 0),
        };
        var close = new XpButton { Text = "Zamknij", Size = new Size(u * 7, u * 2 + u / 2) };
        var openBtn = new XpButton { Text = "Otwórz rozmowę", Size = new Size(u * 10, u * 2 + u / 2) };
        buttons.Controls.Add(close); buttons.Controls.Add(openBtn);
        CancelButton = close;

        var area = new Panel { Dock = DockStyle.Fill, Padding = new Padding(u, u, u, 0), BackColor = Xp.Body };
        var textFrame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Xp.TextBorder };
        textFrame.Controls.Add(_text);
        var gap = new Panel { Dock = DockStyle.Left, Width = u / 2 };
        var listFrame = new Panel { Dock = DockStyle.Left, Width = u * 14, Padding = new Padding(1), BackColor = Xp.TextBorder };
        listFrame.Controls.Add(_list);
        area.Controls.Add(textFrame); area.Controls.Add(gap); area.Controls.Add(listFrame);

        Body.Controls.Add(area);
        Body.Controls.Add(buttons);

        foreach (long p in _peers) _list.Items.Add("  " + titleOf(p));
        if (_peers.Count == 0) _list.Items.Add("  (brak zapisanej historii)");

        _list.SelectedIndexChanged += (_, _) => ShowPeer();
        _list.DoubleClick += (_, _) => OpenPeer();
        openBtn.Click += (_, _) => OpenPeer();
        close.Click += (_, _) => Close();
        if (_peers.Count > 0) _list.SelectedIndex = 0;
    }

    private void ShowPeer()
    {
        int i = _list.SelectedIndex;
        if (i < 0 || i >= _peers.Count) { _text.Text = ""; return; }
        var lines = History.Load(_me, _peers[i], 1000).Select(r =>
            $"{DateTimeOffset.FromUnixTimeMilliseconds(r.T).LocalDateTime:d.MM.yyyy H:mm}  {r.Who}: {Emoji.Canon(r.Text)}");
        // TextBox łamie wiersze tylko na CRLF; wiadomości mogą mieć same LF
        _text.Text = string.Join("\n", lines).Replace("\r\n", "\n").Replace("\n", "\r\n");
        _text.SelectionStart = _text.TextLength;
        _text.ScrollToCaret();
    }

    private void OpenPeer()
    {
        int i = _list.SelectedIndex;
        if (i >= 0 && i < _peers.Count) _open(_peers[i]);
    }
}
