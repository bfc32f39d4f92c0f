/*
 * One chat window, either with a single contact (positive peer id) or with a group (negative peer
 * id, plus a group name and a callback that lists member ids). Typed text, pasted screenshots and
 * dropped or picked files all end in Transmit. Transmit shows the message at once under a client
 * id, seals it for Recipients through E2ESession and sends a "msg" command over Conn. Incoming
 * messages come through Receive or ReceiveFrom, which log them, save them to History and raise an
 * unread notice. The owner pushes peer status, typing state and delivery receipts through the
 * public methods, and each of them refreshes the title.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;

namespace GGMessenger;

public class ChatForm : XpForm
{
    private readonly Conn _conn;
    private readonly long _peer;
    private readonly Settings _settings;
    private readonly ChatLog _log = new() { Dock = DockStyle.Fill };
    private readonly XpTextBox _input = new(true) { Dock = DockStyle.Fill };
    private readonly XpButton _send = new() { Text = "Wyślij" };
    private readonly XpButton _emo = new() { Text = "Emotki" };
    private readonly XpButton _file = new() { Text = "Plik…" };
    private readonly XpButton _close = new() { Text = "Zamknij" };
    /// <summary>
    /// Peer presence shown in the title. "offline" is the only status that hides the description
    /// and may add last-seen text.
    /// </summary>
    private string _peerStatus = "offline";
    private string _peerDesc = "";
    /// <summary>
    /// Last-seen time, kept only while the peer is offline; SetPeerStatus zeroes it otherwise, and
    /// 0 means no last-seen text.
    /// </summary>
    private long _peerLast;
    /// <summary>
    /// Set by NotifyUnread only when the window lacks focus and cleared in OnActivated; it drives
    /// the "● " title prefix.
    /// </summary>
    private bool _unread;
    private bool _typing;
    /// <summary>
    /// Clears the typing indicator 6 seconds after the last SetTyping(true), so it cannot stay on
    /// if no "stopped" update ever arrives.
    /// </summary>
    private readonly System.Windows.Forms.Timer _typingTimer = new() { Interval = 6000 };
    /// <summary>
    /// Environment.TickCount64 value of the last outgoing typing notice, used to throttle notices
    /// to one per 3 seconds.
    /// </summary>
    private long _lastTypingSent;
    private readonly string? _groupName;
    /// <summary>
    /// Invoked on every send, so group recipients follow the current membership.
    /// </summary>
    private readonly Func<IReadOnlyList<long>>? _groupMembers;
    private readonly long _me;
    private readonly XpButton _sec = new() { Text = "Klucze" };
    private readonly XpButton _call = new() { Text = "Zadzwoń" };
    /// <summary>
    /// Raised with the peer id by the call button, which is added only for one-to-one chats.
    /// </summary>
    public event Action<long>? CallClicked;

    public ChatForm(Conn conn, Settings settings, long me, long peer, string status, string desc, string? groupName = null, Func<IReadOnlyList<long>>? groupMembers = null)
    {
        _conn = conn; _me = me; _peer = peer; _settings = settings;
        _groupName = groupName; _groupMembers = groupMembers;
        if (peer < 0) _emo.Visible = true; // emotki w grupach
        _peerStatus = status; _peerDesc = desc;
        int u = U;
        StartPosition = FormStartPosition.CenterParent;
        SetBodySize(u * 48, u * 25); // sześć przycisków w jednym rzędzie
        MinimumSize = new Size(u * 20, u * 16);
        UpdateTitle();

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = u * 8 + u / 2, Padding = new Padding(u / 3), BackColor = Xp.Body };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = u * 3,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, u / 3, 0, 0),
        };
        _close.Size = new Size(u * 7, u * 2 + u / 2);
        _send.Size = new Size(u * 7, u * 2 + u / 2);
        _emo.Size = new Size(u * 7, u * 2 + u / 2);
        _file.Size = new Size(u * 7, u * 2 + u / 2);
        _sec.Size = new Size(u * 7, u * 2 + u / 2);
        _call.Size = new Size(u * 7, u * 2 + u / 2);
        // With RightToLeft flow the first control added sits at the far right, so Close ends up
        // rightmost and the call button leftmost.
        buttons.Controls.Add(_close);
        buttons.Controls.Add(_send);
        buttons.Controls.Add(_emo);
        buttons.Controls.Add(_file);
        buttons.Controls.Add(_sec);
        if (peer > 0) buttons.Controls.Add(_call);

        bottom.Controls.Add(_input);
        bottom.Controls.Add(buttons);

        // The Fill log is added before the bottom panel because WinForms docks later-added
        // controls first, which leaves the remaining space to the log.
        Body.Controls.Add(_log);
        Body.Controls.Add(bottom);

        // No accept button, so Enter never clicks a form button; the input's KeyDown handler
        // decides what Enter does.
        AcceptButton = null;

        _send.Click += async (_, _) => await Send();
        _close.Click += (_, _) => Close();
        _emo.Click += (_, _) => ShowPicker(u);
        _sec.Click += async (_, _) => await ShowSecurity();
        _call.Click += (_, _) => CallClicked?.Invoke(_peer);
        // Group ids are negative, so only one-to-one chats get the file button.
        _file.Enabled = peer >= 0; // grupy bez załączników
        _file.Click += async (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Wyślij zdjęcie lub plik",
                Multiselect = true,
            };
            // Files are awaited one after another, so uploads never run in parallel.
            if (dlg.ShowDialog(this) == DialogResult.OK)
                foreach (var f in dlg.FileNames)
                    await SendFile(f);
        };

        // przeciągnięcie pliku na okno
        AllowDrop = true;
        _log.AllowDrop = true;
        // Only file drops get the copy effect; other data keeps the default effect and is refused.
        DragEventHandler drag = (_, e) => { if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };
        DragEventHandler drop = async (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] fs)
                foreach (var f in fs) await SendFile(f);
        };
        DragEnter += drag; DragDrop += drop;
        // The same handlers go on the log as well, because the log covers most of the body and
        // receives drag events itself.
        _log.DragEnter += drag; _log.DragDrop += drop;

        // podgląd zdjęć prosto w rozmowie
        _log.Fetch = a => Files.DownloadAsync(_conn, a);
        _log.AttachmentClicked += async a =>
        {
            try
            {
                // Progress reports are marshalled with BeginInvoke before touching the title; done
                // 512 of total 2048 shows 25%, by integer division.
                string path = await Files.DownloadAsync(_conn, a, (done, total) =>
                    BeginInvoke(() => Text = $"{_settings.NameOf(_peer)} — pobieranie {done * 100 / total}%"));
                BeginInvoke(UpdateTitle); // po zaległych napisach z postępem
                // Opens the downloaded file with the shell's default program.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                UpdateTitle();
                MessageBox.Show(this, ex.Message, "Gawędka");
            }
        };
        _input.Inner.KeyDown += async (_, e) =>
        {
            // Plain Enter sends, and suppressing the key press keeps the newline out of the text.
            // Shift+Enter falls through and inserts a line break.
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                e.SuppressKeyPress = true;
                await Send();
            }
            else if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsImage())
            {
                e.SuppressKeyPress = true; // wklej zrzut ekranowy jako załącznik
                // Runs only when the clipboard holds an image; a text paste takes the normal path.
                // A screenshot pasted at 14:03:07 is named zrzut-140307.png.
                using var img = Clipboard.GetImage();
                if (img != null)
                {
                    using var ms = new System.IO.MemoryStream();
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    await SendBytes(ms.ToArray(), "zrzut-" + DateTime.Now.ToString("HHmmss") + ".png");
                }
            }
        };

        _typingTimer.Tick += (_, _) => { _typingTimer.Stop(); _typing = false; UpdateTitle(); };
        FormClosed += (_, _) => _typingTimer.Dispose();
        _input.Inner.TextChanged += (_, _) =>
        {
            // Typing notices go only to one-to-one chats and only when the setting allows. The
            // empty-box check also covers the TextChanged raised when the box is cleared after a
            // send.
            if (_peer < 0 || !_settings.SendTyping || _input.Inner.Text.Length == 0) return;
            long now = Environment.TickCount64;
            // Keystrokes at 0, 1200 and 3100 ms send notices only at 0 and 3100.
            if (now - _lastTypingSent < 3000) return;
            _lastTypingSent = now;
            // Fire-and-forget call; the continuation reads the exception, so a failure is observed
            // and ignored.
            _ = _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "typing", ["to"] = _peer, ["on"] = true })
                   .ContinueWith(t => _ = t.Exception);
        };

        _input.Inner.MouseWheel += (_, e) =>
        {
            // AutoScrollPosition reads negative but is set with positive values, so -Y is the
            // current offset. From offset 400, one wheel notch up (Delta 120) moves to 280.
            _log.AutoScrollPosition = new Point(0, -_log.AutoScrollPosition.Y - e.Delta);
        };

        LoadHistory();
        // Scrolling waits for Shown, after layout, so the end of the loaded history is actually
        // visible.
        Shown += (_, _) => { _log.ScrollToEnd(); _input.Inner.Focus(); };
    }

    private void ShowPicker(int u)
    {
        var picker = new EmojiPicker(u);
        var at = _emo.PointToScreen(new Point(0, 0));
        // The picker's right edge lines up with the button's right edge and its bottom sits 2 px
        // above the button, with both coordinates clamped at 0.
        picker.Location = new Point(Math.Max(0, at.X + _emo.Width - picker.Width), Math.Max(0, at.Y - picker.Height - 2));
        // Inserts the code and a space at the caret, replacing any selection.
        picker.Picked += code => { _input.Inner.SelectedText = code + " "; _input.Inner.Focus(); };
        picker.Show(this);
    }

    public bool Unread => _unread;

    public void UpdateTitle()
    {
        if (_groupName != null) { Text = (_unread ? "● " : "") + "Grupa: " + _groupName; return; }
        // Status "away" with description "lunch" gives Icons.Label("away") + "/lunch"; a
        // description is never shown for offline.
        string st = Icons.Label(_peerStatus) + (_peerDesc != "" && _peerStatus != "offline" ? "/" + _peerDesc : "");
        if (_peerStatus == "offline" && _peerLast > 0) st += ", " + Avatars.LastText(_peerLast);
        // While the peer is typing, "pisze…" replaces the whole status part.
        Text = (_unread ? "● " : "") + _settings.NameOf(_peer) + " (" + (_typing ? "pisze…" : st) + ")";
    }

    public void SetTyping(bool on)
    {
        // Each true restarts the 6-second timer, so repeated notices keep the indicator on; false
        // stops it at once.
        _typing = on;
        _typingTimer.Stop();
        if (on) _typingTimer.Start();
        UpdateTitle();
    }

    /// <summary>
    /// cid is the client id Transmit used when the message was shown.
    /// </summary>
    public void MarkDelivered(long cid) => _log.MarkDelivered(cid);

    public void AddCallNote(string text, bool missed)
    {
        // Call notes are logged and saved like messages, but only missed calls raise the unread
        // notice.
        _log.Add("Połączenia", false, text, DateTime.Now);
        History.Append(_me, _peer, new HistRec(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "Połączenia", false, text));
        if (missed) NotifyUnread();
    }

    public void SetPeerStatus(string status, string desc, long last = 0)
    {
        _peerStatus = status;
        _peerDesc = desc;
        _peerLast = status == "offline" ? last : 0;
        UpdateTitle();
    }

    private void LoadHistory()
    {
        // Shows records returned by History with 150 as the limit, then a marker line. With no
        // saved records it adds nothing, not even the marker.
        var list = History.Load(_me, _peer, 150);
        if (list.Count == 0) return; // brak zapisanej historii tej rozmowy
        foreach (var h in list)
            _log.Add(h.Who, h.Mine, h.Text, DateTimeOffset.FromUnixTimeMilliseconds(h.T).LocalDateTime, 0, h.Secure);
        _log.Add("Historia", false, "Wyżej: wiadomości zapisane na tym komputerze.", DateTime.Now);
    }

    private void NotifyUnread()
    {
        // Nothing happens while the window has focus: no sound, no unread mark and no flash.
        if (ContainsFocus) return;
        Sounds.Message();
        _unread = true;
        UpdateTitle();
        Flash.Window(this);
    }

    public void Receive(string text, long ts, bool secure = false)
    {
        string who = _settings.NameOf(_peer);
        _log.Add(who, false, text, DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime, secure: secure);
        // ts is in Unix seconds while History stores milliseconds, so ts 1000 is saved as 1000000.
        History.Append(_me, _peer, new HistRec(ts * 1000, who, false, text, secure));
        NotifyUnread();
    }

    /// <summary>Wiadomość w czacie grupowym — od konkretnego członka.</summary>
    public void ReceiveFrom(string who, string text, long ts, bool secure = false)
    {
        // The sender name comes from the caller; the record is still stored under the group's peer
        // id.
        _log.Add(who, false, text, DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime, secure: secure);
        History.Append(_me, _peer, new HistRec(ts * 1000, who, false, text, secure));
        NotifyUnread();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (_unread) { _unread = false; UpdateTitle(); }
    }

    /// <summary>Odbiorcy treści: rozmówca albo pozostali członkowie grupy.</summary>
    private IReadOnlyList<long> Recipients => _peer > 0 ? new long[] { _peer } : (_groupMembers?.Invoke() ?? Array.Empty<long>());

    /// <summary>Szyfruje, pokazuje w czacie i wysyła przez serwer.</summary>
    private async Task Transmit(string text, long cid)
    {
        _log.Add("Ja", true, text, DateTime.Now, cid); // pojawia się od razu; ✔ gdy serwer odbierze
        // SealFor returns the body to send and whether it was encrypted; the lock is then set on
        // the line already shown.
        var (body, secure) = await E2ESession.SealFor(_conn, Recipients, text);
        _log.SetSecure(cid, secure);
        var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "msg", ["to"] = _peer, ["body"] = body, ["cid"] = cid });
        // History is written only when the server answers OK. A failed send leaves the "Ja" line
        // and adds an error line, and exceptions go up to Send or SendBytes.
        if (!J.Ok(r)) _log.Add("Błąd", false, "Nie wysłano: " + J.Str(r, "err"), DateTime.Now);
        else History.Append(_me, _peer, new HistRec(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "Ja", true, text, secure));
    }

    /// <summary>Numer bezpieczeństwa tej rozmowy — do porównania z rozmówcą poza czatem.</summary>
    private async Task ShowSecurity()
    {
        // Groups have negative ids, and the number covers only one-to-one chats.
        if (_peer < 0)
        {
            MessageBox.Show(this, "Numer bezpieczeństwa dotyczy rozmowy jeden na jeden. W grupie wiadomości są szyfrowane dla każdego urządzenia członków.",
                "Gawędka");
            return;
        }
        if (!E2ESession.Ready)
        {
            MessageBox.Show(this, "Szyfrowanie nie jest dostępne na tym komputerze (brak klucza).", "Gawędka");
            return;
        }
        // An empty list means the peer has no keys yet, so messages go out unencrypted.
        var fps = await E2ESession.Fingerprints(_conn, _peer);
        MessageBox.Show(this,
            fps.Count == 0
                ? "Ten rozmówca nie ma jeszcze kluczy szyfrowania, więc wiadomości do niego idą jawnie (bez kłódki)."
                : "Numer bezpieczeństwa (porównaj go z rozmówcą innym kanałem, np. głosowo; muszą być takie same):\n\n"
                  + string.Join("\n", fps) + "\n\nJeśli numery się różnią, ktoś może podszywać się pod rozmówcę albo serwer podmienił klucz.",
            "Szyfrowanie end-to-end", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task SendFile(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // A path that no longer exists is skipped silently.
            if (!fi.Exists) return;
            if (fi.Length > 83886080)
            {
                MessageBox.Show(this, "Plik jest za duży (limit to 8 MB po zmniejszeniu zdjęć).", "Gawędka");
                return;
            }
            // The whole file is read into memory. SendBytes then shrinks images and applies
            // Files.Limit, and read errors land in the message box.
            await SendBytes(await File.ReadAllBytesAsync(path), fi.Name);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    /// <summary>Wysyła zdjęcie (zmniejszone do rozsądnego rozmiaru) albo plik. Wklej zrzut ekranowy (Ctrl+V), przeciągnij lub wybierz z dysku.</summary>
    private async Task SendBytes(byte[] data, string name)
    {
        if (Files.IsImageName(name))
            (data, name) = Files.PrepareImage(data, name);
        if (data.Length > Files.Limit)
        {
            MessageBox.Show(this, "Plik jest większy niż 8 MB.", "Gawędka");
            return;
        }
        // The typed text becomes the attachment caption, and the box is cleared even if the upload
        // then fails.
        string caption = _input.Text.Trim();
        _input.Text = "";
        try
        {
            byte[] plain = data;
            string keyTok = "";
            // gdy rozmówca ma klucze: zawartość pliku wychodzi zaszyfrowana, klucz dojeżdża razem z załącznikiem
            if (await E2ESession.HasKeys(_conn, Recipients))
            {
                // Each file gets a fresh key. plain keeps the unencrypted bytes for the sender's
                // local copy.
                var fk = E2E.NewFileKey();
                data = E2E.SealFile(fk, plain);
                keyTok = E2E.KeyToToken(fk);
            }
            string id = await Files.UploadAsync(_conn, _peer, name, data, (done, total) =>
                BeginInvoke(() => Text = $"{_settings.NameOf(_peer)} — wysyłanie {done * 100 / total}%"));
            BeginInvoke(UpdateTitle); // po zaległych napisach z postępem
            // The recorded size is that of the uploaded (possibly encrypted) bytes. keyTok stays
            // empty when the file went out unencrypted.
            string body = Attach.Build(caption, id, data.Length, Files.IsImageName(name), name, keyTok);
            var a = Attach.Parse(body);
            // Parsing the built body gives the local cache path, and the plaintext written there
            // lets the sender preview without downloading or decrypting.
            if (a != null)
                await File.WriteAllBytesAsync(Files.PathFor(a), plain); // u nadawcy podgląd od razu bez pobierania
            // A millisecond timestamp serves as the client id that MarkDelivered later matches.
            long cid = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await Transmit(body, cid);
        }
        catch (Exception ex)
        {
            // Restores the title that progress updates may have overwritten.
            UpdateTitle();
            _log.Add("Błąd", false, "Nie wysłano pliku: " + ex.Message, DateTime.Now);
        }
    }

    private async Task Send()
    {
        string text = _input.Text.Trim();
        // Whitespace-only input is ignored. The box is cleared before awaiting, so a second Enter
        // during a slow send cannot resend the same text.
        if (text == "") return;
        _input.Text = "";
        long cid = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try { await Transmit(text, cid); }
        catch (Exception ex)
        {
            _log.Add("Błąd", false, ex.Message, DateTime.Now);
        }
    }
}
