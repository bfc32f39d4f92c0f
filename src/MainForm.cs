/*
 * Main messenger window: it builds the menus, toolbar, contact list and status bar, then handles
 * server events, which are marshalled onto the UI thread with BeginInvoke and dispatched by their
 * "ev" field. Contacts, last-seen values, avatar versions and groups live in dictionaries that
 * every event and command handler updates and then redraws from. The list box and the chat window
 * map share one key scheme: a positive value is a contact number and a negative value is a group
 * id with its sign flipped. Background update checks run on timers. Closing the window either
 * hides it to the tray or tears down tray, calls, chats and connection in a fixed order.
 */
using System.Drawing;
using System.Text.Json;

namespace GGMessenger;

public class MainForm : XpForm
{
    /// <summary>
    /// Order matters: FillStatusItems builds the status menu in this order. Only these codes are
    /// accepted as our own starting status.
    /// </summary>
    static readonly string[] StatusCodes = ["available", "away", "busy", "invisible"];

    readonly Settings _settings;
    readonly Conn _conn;
    readonly long _myNum;
    /// <summary>
    /// Number → (status, description) for each contact on the list. Missing entries are read as
    /// ("offline", "") wherever the code uses GetValueOrDefault.
    /// </summary>
    readonly Dictionary<long, (string Status, string Desc)> _contacts = [];
    /// <summary>
    /// Number → last-seen value from the server. DrawContact hands it to Avatars.LastText for
    /// offline contacts, and it is passed to ChatForm.SetPeerStatus.
    /// </summary>
    readonly Dictionary<long, long> _last = [];
    readonly Dictionary<long, long> _av = [];   // wersje awatarów kontaktów
    /// <summary>
    /// Open chat windows, keyed by contact number or by negative group id. FormClosed removes
    /// entries, so loops that may close windows iterate over a copy.
    /// </summary>
    readonly Dictionary<long, ChatForm> _chats = [];
    Tray? _tray;
    CallHost? _calls;
    bool _exit;

    public bool Relogin { get; private set; }

    readonly ListBox _list = new()
    {
        Dock = DockStyle.Fill,
        DrawMode = DrawMode.OwnerDrawFixed,
        BorderStyle = BorderStyle.None,
        IntegralHeight = false
    };

    readonly XpBanner _banner = new();
    readonly StatusBar _statusBar = new();
    /// <summary>
    /// Our own status code and description. The status bar mirrors them, and PushStatus sends them
    /// to the server.
    /// </summary>
    string _myStatus, _myDesc;
    /// <summary>
    /// Set once the window really is going down. It stops the tray-hide path and keeps OnConnClosed
    /// from reporting the disconnect that our own _conn.Dispose causes.
    /// </summary>
    bool _closingByUser;
    /// <summary>
    /// True until Load fires. While it is true, PushStatus does nothing, so no status command is
    /// sent before the form exists.
    /// </summary>
    bool _loading = true;
    Font? _bold, _small;
    /// <summary>
    /// Pending contact requests. They are shown one dialog at a time; _authBusy marks that a
    /// ProcessAuthQueue loop is already draining the queue.
    /// </summary>
    readonly Queue<long> _authQueue = new();
    bool _authBusy;

    // Grupy, do których należę: id → (nazwa, właściciel, członkowie).
    readonly Dictionary<long, (string Name, long Owner, List<long> Members)> _groups = [];

    /// <summary>
    /// Periodic background update check every six hours (21,600,000 ms, which fits in an int). It
    /// is started in Load and stopped in FormClosing.
    /// </summary>
    readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds };
    bool _updateBusy;
    /// <summary>
    /// Path of a downloaded update to install when the program closes normally (not on logout). It
    /// is set by CheckUpdates.
    /// </summary>
    string? _installOnExit;

    public MainForm(Settings settings, Conn conn, long myNum, string myStatus, string myDesc)
    {
        _settings = settings; _conn = conn; _myNum = myNum;
        // History recording follows the saved setting from the start; the menu toggle below keeps
        // the two in sync.
        History.Enabled = settings.SaveHistory;
        // Any code not in StatusCodes (for example "offline") falls back to "available".
        _myStatus = StatusCodes.Contains(myStatus) ? myStatus : "available";
        _myDesc = myDesc;
        Text = "Gawędka";
        // Every size here is a multiple of U, so the layout scales with the form's unit.
        int u = U;
        SetBodySize(u * 24, u * 38);
        MinimumSize = new Size(u * 22, u * 24);

        _list.ItemHeight = (int)(u * 2.9);
        _list.BackColor = Color.White;

        _banner.Dock = DockStyle.Top;
        _banner.Height = u * 3 + u / 2;

        _statusBar.Dock = DockStyle.Bottom;
        _statusBar.Height = (int)(u * 2.4);
        _statusBar.Status = _myStatus;
        _statusBar.Desc = _myDesc;

        Panel tools = new() { Dock = DockStyle.Top, Height = (int)(u * 4.4), BackColor = Xp.Body };
        ToolBtn bAdd = new("Dodaj", Ico.Add) { Size = new Size(u * 5, tools.Height - 1) };
        ToolBtn bRem = new("Usuń", Ico.Remove) { Size = new Size(u * 5, tools.Height - 1), Left = u * 5 };
        ToolBtn bRen = new("Nazwa", Ico.Rename) { Size = new Size(u * 5, tools.Height - 1), Left = u * 10 };
        tools.Controls.AddRange([bAdd, bRem, bRen]);
        tools.Paint += (_, e) =>
        {
            using Pen p = new(Color.FromArgb(172, 168, 153));
            e.Graphics.DrawLine(p, 0, tools.Height - 1, tools.Width, tools.Height - 1);
        };

        MenuStrip menu = new() { Renderer = new ToolStripProfessionalRenderer(new XpColorTable()), BackColor = Xp.Body, Dock = DockStyle.Top, LayoutStyle = ToolStripLayoutStyle.Flow };
        ToolStripMenuItem mProgram = new("Gawędka");
        ToolStripMenuItem mStatus = new("Status");
        // The same status items are built again for the status-bar popup. Each item sets _myStatus
        // and pushes it.
        FillStatusItems(mStatus.DropDownItems);
        mProgram.DropDownItems.Add(mStatus);
        mProgram.DropDownItems.Add("Zmień opis…", null, (_, _) => EditDesc());
        mProgram.DropDownItems.Add("Mój awatar…", null, async (_, _) => await ChooseAvatar());
        mProgram.DropDownItems.Add("Usuń mój awatar", null, async (_, _) => await RemoveAvatar());
        mProgram.DropDownItems.Add(new ToolStripMenuItem("Historia rozmów…", null, (_, _) => ShowHistory()) { ShortcutKeys = Keys.Control | Keys.F });
        mProgram.DropDownItems.Add(new ToolStripSeparator());
        // Relogin is set before Close. This makes FormClosing skip the tray-hide path and the
        // install-on-exit step, and it tells the caller to show the login again.
        mProgram.DropDownItems.Add("Wyloguj", null, (_, _) => { Relogin = true; Close(); });
        mProgram.DropDownItems.Add("Zakończ", null, (_, _) => Exit());

        ToolStripMenuItem mContacts = new("Kontakty");
        mContacts.DropDownItems.Add("Dodaj numer…", Icons.Bmp(Ico.Add, 16), async (_, _) => await AddContact());
        mContacts.DropDownItems.Add("Zmień nazwę…", Icons.Bmp(Ico.Rename, 16), (_, _) => RenameSelected());
        mContacts.DropDownItems.Add("Usuń z listy", Icons.Bmp(Ico.Remove, 16), async (_, _) => await RemoveSelected());
        mContacts.DropDownItems.Add(new ToolStripSeparator());
        mContacts.DropDownItems.Add("Zablokowani…", null, async (_, _) => await ShowBlocked());
        mContacts.DropDownItems.Add(new ToolStripSeparator());
        mContacts.DropDownItems.Add("Nowa grupa…", null, async (_, _) => await NewGroup());

        ToolStripMenuItem mSettings = new("Ustawienia");
        ToolStripMenuItem mSound = new("Dźwięki") { CheckOnClick = true, Checked = _settings.Sounds };
        // Sounds.Enabled takes the new value at once, so the change does not wait for a restart.
        mSound.CheckedChanged += (_, _) => { _settings.Sounds = Sounds.Enabled = mSound.Checked; _settings.Save(); };
        mSettings.DropDownItems.Add(mSound);
        ToolStripMenuItem mTyping = new("Wysyłaj „pisze…”") { CheckOnClick = true, Checked = _settings.SendTyping };
        mTyping.CheckedChanged += (_, _) => { _settings.SendTyping = mTyping.Checked; _settings.Save(); };
        mSettings.DropDownItems.Add(mTyping);
        ToolStripMenuItem mHist = new("Zapisuj historię rozmów") { CheckOnClick = true, Checked = _settings.SaveHistory };
        mHist.CheckedChanged += (_, _) => { _settings.SaveHistory = History.Enabled = mHist.Checked; _settings.Save(); };
        mSettings.DropDownItems.Add(mHist);
        mSettings.DropDownItems.Add("Usuń zapisaną historię…", null, (_, _) => ClearHistory());
        ToolStripMenuItem mBalloon = new("Dymki o nowych wiadomościach") { CheckOnClick = true, Checked = _settings.Balloons };
        mBalloon.CheckedChanged += (_, _) => { _settings.Balloons = mBalloon.Checked; _settings.Save(); };
        mSettings.DropDownItems.Add(mBalloon);
        ToolStripMenuItem mTray = new("Zamknięcie okna chowa program do zasobnika") { CheckOnClick = true, Checked = _settings.TrayOnClose };
        mTray.CheckedChanged += (_, _) => { _settings.TrayOnClose = mTray.Checked; _settings.Save(); };
        mSettings.DropDownItems.Add(mTray);
        mSettings.DropDownItems.Add("Telefony retro…", null, (_, _) =>
        {
            using DevicesForm dv = new(_conn);
            dv.ShowDialog(this);
        });

        ToolStripMenuItem mUpdate = new("Aktualizacje");
        string[] modes = ["Wyłączone", "Pytaj przed pobraniem", "Pobieraj i pytaj o instalację", "Pobieraj i instaluj przy zamknięciu"];
        var modeItems = new List<ToolStripMenuItem>();
        // One item per update mode. The item's index is the stored UpdateMode value (0 = off, 1 =
        // ask before download, 2 = download then ask, 3 = install on exit), which CheckUpdates
        // compares against.
        for (int m = 0; m < modes.Length; m++)
        {
            // A per-iteration copy, so each click handler stores its own index.
            int mode = m;
            var it = new ToolStripMenuItem(modes[m]) { Checked = _settings.UpdateMode == m };
            it.Click += (_, _) =>
            {
                _settings.UpdateMode = mode;
                _settings.Save();
                // Radio-style behaviour: only the clicked mode stays checked.
                for (int i = 0; i < modeItems.Count; i++) modeItems[i].Checked = i == mode;
            };
            modeItems.Add(it);
            mUpdate.DropDownItems.Add(it);
        }
        mSettings.DropDownItems.Add(mUpdate);

        ToolStripMenuItem mHelp = new("Pomoc");
        mHelp.DropDownItems.Add("Sprawdź aktualizacje…", null, async (_, _) => await CheckUpdates(true));
        mHelp.DropDownItems.Add("O programie", null, (_, _) => MessageBox.Show(this,
            $"Gawędka {Updater.CurrentVersion}\nPrototyp komunikatora w stylu retro.\nPołączenie szyfrowane (TLS 1.3).",
            "O programie", MessageBoxButtons.OK, MessageBoxIcon.Information));
        menu.Items.AddRange([mProgram, mContacts, mSettings, mHelp]);

        // Docked controls are laid out from the last added to the first. The menu, banner and
        // toolbar stack from the top, the status bar sits at the bottom, and the fill list, added
        // first, takes the remaining space.
        Body.Controls.Add(_list);
        Body.Controls.Add(_statusBar);
        Body.Controls.Add(tools);
        Body.Controls.Add(_banner);
        Body.Controls.Add(menu);

        ContextMenuStrip ctx = new();
        // Items that act on a group. The Opening handler shows these only for a group row and
        // hides the person-only items for it.
        List<ToolStripItem> groupItems = [];
        ctx.Items.Add("Rozmowa", null, (_, _) => OpenSelected());
        groupItems.Add(ctx.Items.Add("Dodaj osobę do grupy…", null, async (_, _) => await AddToGroup()));
        groupItems.Add(ctx.Items.Add("Opuść grupę", null, async (_, _) => await LeaveGroup()));

        ctx.Items.Add("Zmień nazwę…", Icons.Bmp(Ico.Rename, 16), (_, _) => RenameSelected());
        ctx.Items.Add("Ukryj mój status przed nim", null, async (_, _) => await HideSelected(true));
        ctx.Items.Add("Pokaż mu mój status", null, async (_, _) => await HideSelected(false));
        ctx.Items.Add("Zablokuj", null, async (_, _) => await BlockSelected());
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add("Usuń z listy", Icons.Bmp(Ico.Remove, 16), async (_, _) => await RemoveSelected());
        _list.ContextMenuStrip = ctx;
        ctx.Opening += (_, _) =>
        {
            // Dla grupy: tylko operacje na grupie; dla osoby: wszystko poza nimi.
            bool group = Selected is < 0;
            // Index 0 ("Rozmowa") is always shown. With nothing selected, Selected is null, the "<
            // 0" pattern fails, and the person items are shown.
            for (int i = 1; i < ctx.Items.Count; i++)
                ctx.Items[i].Visible = groupItems.Contains(ctx.Items[i]) ? group : !group;
        };
        _list.MouseDown += (_, e) =>
        {
            // A right click first moves the selection to the row under the cursor. Without this
            // the context menu would act on the previously selected row.
            if (e.Button == MouseButtons.Right)
            {
                int i = _list.IndexFromPoint(e.Location);
                // IndexFromPoint returns -1 below the last row; the selection is then left
                // unchanged.
                if (i >= 0) _list.SelectedIndex = i;
            }
        };
        _list.DrawItem += DrawContact;
        _list.DoubleClick += (_, _) => OpenSelected();
        bAdd.Click += async (_, _) => await AddContact();
        bRem.Click += async (_, _) => await RemoveSelected();
        bRen.Click += (_, _) => RenameSelected();
        _statusBar.Click += (_, _) =>
        {
            ContextMenuStrip menu = new();
            menu.Renderer = new ToolStripProfessionalRenderer(new XpColorTable());
            FillStatusItems(menu.Items);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Zmień opis…", null, (_, _) => EditDesc());
            // Released once closed, after the clicked item's handler has run.
            menu.Closed += (_, _) => BeginInvoke(() => { foreach (ToolStripItem i in menu.Items) i.Image?.Dispose(); menu.Dispose(); });
            // The popup is rebuilt on every click. It opens upward because the status bar is
            // docked at the bottom of the window.
            menu.Show(_statusBar, new Point(0, 0), ToolStripDropDownDirection.AboveRight);
        };
        Load += (_, _) =>
        {
            // Status pushes are allowed from here on.
            _loading = false;
            // Server callbacks are wired only after the window handle exists, because they rely on
            // BeginInvoke.
            _conn.Closed += OnConnClosed;
            E2ESession.InitAsync(_conn, _myNum);
            _ = RefreshGroups();
            // CallHost reports call notes through this callback. The note goes into the peer's
            // chat, which is opened without being activated, and is flagged as missed when its
            // text starts with "Nieodebrane".
            _calls = new CallHost(_conn, _myNum, n => _settings.NameOf(n),
                (peer, text) => BeginInvoke(() =>
                {
                    OpenChat(peer, false).AddCallNote(text, text.StartsWith("Nieodebrane"));
                }));
            // Connection events can arrive on another thread, so each one is handed to HandleEvent
            // on the UI thread.
            _conn.Event += e => BeginInvoke(() => HandleEvent(e));
            _updateTimer.Tick += async (_, _) => await CheckUpdates(false);
            _updateTimer.Start();
            var first = new System.Windows.Forms.Timer { Interval = 4000 }; // 4 s po starcie — nie blokuj logowania
            // A one-shot timer: it stops and disposes itself on its first tick before running the
            // check.
            first.Tick += async (_, _) => { first.Stop(); first.Dispose(); await CheckUpdates(false); };
            first.Start();
        };

        // The tray's unread counter is computed on demand from the open, undisposed chat windows
        // flagged Unread.
        _tray = new Tray(this, () => _chats.Values.Count(c => !c.IsDisposed && c.Unread),
            n => OpenChat(n, true), Exit);
        FormClosing += (_, e) =>
        {
            // Only a user close with the tray option on is turned into hiding. Exit, logout, a
            // close after installing an update and non-user reasons such as Windows shutdown fall
            // through to the full teardown.
            if (e.CloseReason == CloseReason.UserClosing && _settings.TrayOnClose && !_exit && !Relogin && !_closingByUser)
            {
                e.Cancel = true;
                Hide();
                // The explanatory balloon is shown only the first time; the flag is saved so it
                // stays off across runs.
                if (!_settings.TrayHintShown)
                {
                    _settings.TrayHintShown = true;
                    _settings.Save();
                    _tray?.Hint("Program działa dalej w zasobniku. Kliknij ikonę, żeby go otworzyć; „Zakończ” w menu ikony zamyka go całkiem.");
                }
                return;
            }
            // Setting this before _conn.Dispose keeps OnConnClosed from showing the "connection
            // lost" message during our own shutdown.
            _closingByUser = true;
            _updateTimer.Stop();
            _tray?.Dispose(); _tray = null;
            _calls?.Dispose(); _calls = null;
            // The loop runs over a copy because each Close fires FormClosed, which removes the
            // entry from _chats.
            foreach (var c in _chats.Values.ToList()) c.Close();
            _conn.Dispose();
            // A pending update is applied only when the program is really quitting, never on
            // logout.
            if (_installOnExit != null && !Relogin) Updater.Apply(_installOnExit, false);
        };
        UpdateBanner();
    }

    /// <summary>Sprawdza najnowszą wersję (manual: natychmiast; tła: po cichu).</summary>
    async Task CheckUpdates(bool manual)
    {
        // Re-entrancy guard: overlapping timer ticks and menu clicks never run two checks at once.
        // Background checks also stop here when updates are off (mode 0); a manual check runs in
        // every mode.
        if (_updateBusy || !manual && _settings.UpdateMode == 0) return;
        _updateBusy = true;
        // The window title is borrowed for download progress and put back in finally.
        string title = Text;
        try
        {
            Updater.Info? info = await Updater.CheckAsync(_conn);
            if (info == null || !Updater.IsNewer(info.Version, Updater.CurrentVersion))
            {
                if (manual) MessageBox.Show(this, "Masz najnowszą wersję (" + Updater.CurrentVersion + ").", "Gawędka", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Example: a Size of 5,242,880 bytes gives 5.0 MB.
            string size = (info.Size / 1024.0 / 1024.0).ToString("0.0") + " MB";
            // Manual checks always ask before downloading. Background checks ask only in mode 1;
            // modes 2 and 3 download without asking.
            if (manual || _settings.UpdateMode == 1)
            {
                // In mode 1 each version is offered only once by the background checks.
                // NotifiedVersion is saved before the question, so answering No also silences
                // later automatic prompts for that version.
                if (!manual && _settings.NotifiedVersion == info.Version) return; // już pytałem przy tej wersji
                _settings.NotifiedVersion = info.Version; _settings.Save();
                if (MessageBox.Show(this, $"Dostępna nowa wersja {info.Version} (masz {Updater.CurrentVersion}, {size}).\nPobrać ją teraz?",
                        "Gawędka", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            string file = await Updater.DownloadAsync(_conn, info, (done, total) =>
                Invoke(() => Text = $"Gawędka — aktualizacja {done * 100 / total}%"));
            Text = title;
            // In mode 3 a background download is queued silently for FormClosing.
            if (!manual && _settings.UpdateMode == 3)
            {
                _installOnExit = file; // zainstaluje się przy zamknięciu
                return;
            }
            if (MessageBox.Show(this, $"Wersja {info.Version} jest pobrana i sprawdzona.\nZainstalować teraz? Program uruchomi się ponownie.\n\nNie = zainstaluj po zamknięciu programu.",
                    "Gawędka", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Apply with true installs now. On success the form closes through the teardown
                // path; _closingByUser skips tray hiding.
                if (Updater.Apply(file, true)) { _closingByUser = true; Close(); }
                else MessageBox.Show(this, "Nie można zainstalować automatycznie (program uruchomiono w nietypowy sposób). Plik leży w:\n" + file, "Gawędka");
            }
            else _installOnExit = file;
        }
        catch (Exception ex)
        {
            // Background failures are silent, so a periodic check never interrupts the user.
            if (manual) MessageBox.Show(this, "Aktualizacja nie powiodła się: " + ex.Message, "Gawędka", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            Text = title;
            _updateBusy = false;
        }
    }

    void FillStatusItems(ToolStripItemCollection items)
    {
        foreach (var st in StatusCodes)
        {
            string code = st;
            items.Add(Icons.Label(code), Icons.Bmp(Icons.ForStatus(code), 16), async (_, _) =>
            {
                _myStatus = code;
                await PushStatus();
            });
        }
    }

    void EditDesc()
    {
        // Prompt.Ask returns null on cancel, and the input is limited to 70 characters. The
        // trimmed text is stored and pushed in the background.
        string? d = Prompt.Ask(this, "Opis statusu", "Opis widoczny dla Twoich kontaktów (do 70 znaków):", _myDesc, 70);
        if (d == null) return;
        _myDesc = d.Trim();
        _ = PushStatus();
    }

    void UpdateBanner()
    {
        // Every status other than "offline" counts as available. Example: three contacts, one
        // offline, gives "2/3 dostępnych".
        int online = _contacts.Values.Count(v => v.Status != "offline");
        _banner.Sub = $"Numer {_myNum}  ·  {online}/{_contacts.Count} dostępnych";
    }

    void OnConnClosed()
    {
        // This may be raised off the UI thread. It is ignored when we closed the connection
        // ourselves or the form is gone; otherwise it warns and closes with Relogin set, so the
        // login is shown again.
        if (_closingByUser || IsDisposed) return;
        BeginInvoke(() =>
        {
            MessageBox.Show(this, "Połączenie z serwerem zostało zerwane.", "Gawędka", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Relogin = true;
            Close();
        });
    }

    void HandleEvent(JsonElement e)
    {
        // Runs on the UI thread (queued from the Load handler). Event kinds not listed below are
        // ignored.
        string kind = J.Str(e, "ev");
        switch (kind)
        {
            case "contacts":
                // The "contacts" event replaces the whole list rather than merging into it.
                _contacts.Clear();
                if (e.TryGetProperty("contacts", out var arr))
                    foreach (var c in arr.EnumerateArray()) SetContact(c);
                Rebuild();
                break;
            case "presence":
                long pnum = J.Num(e, "num");
                // Presence for a number that is not on the list is dropped, so presence events
                // never add contacts.
                if (!_contacts.TryGetValue(pnum, out var old)) break;
                string pstatus = J.Str(e, "status"), pdesc = J.Str(e, "desc");
                _contacts[pnum] = (pstatus, pdesc);
                _last[pnum] = J.Num(e, "last");
                _av[pnum] = J.Num(e, "av");
                Avatars.Ensure(_conn, pnum, _av[pnum], RepaintList);
                // The sound plays only on an offline → online change, not on away ↔ busy changes.
                if (old.Status == "offline" && pstatus != "offline") Sounds.Online();
                if (_chats.TryGetValue(pnum, out var ch)) ch.SetPeerStatus(pstatus, pdesc, _last[pnum]);
                Rebuild();
                break;
            case "call":
                _calls?.OnServerSignal(e);
                break;
            case "avatar":
                long an = J.Num(e, "num");
                // Our own avatar version is not stored in _av; only the cached image is refreshed.
                if (an == _myNum)
                {
                    // Mój własny awatar — tylko odśwież obrazek.
                    Avatars.Ensure(_conn, an, J.Num(e, "av"), RepaintList);
                    break;
                }
                _av[an] = J.Num(e, "av");
                Avatars.Ensure(_conn, an, _av[an], RepaintList);
                break;
            case "auth_request":
                _authQueue.Enqueue(J.Num(e, "from"));
                // Deferred so the dialog loop starts after this event handler has returned.
                BeginInvoke(ProcessAuthQueue);
                break;
            case "delivered":
                if (_chats.TryGetValue(J.Num(e, "from"), out var dch)) dch.MarkDelivered(J.Num(e, "cid"));
                break;
            case "typing":
                if (_chats.TryGetValue(J.Num(e, "from"), out var tch))
                    tch.SetTyping(e.TryGetProperty("on", out var o) && o.ValueKind == JsonValueKind.True);
                break;
            case "group":
                _ = RefreshGroups();
                break;
            case "msg":
                // Messages are chained on the UI context, and Unwrap makes each link wait for the
                // whole async HandleMessage (decryption, a possible group refresh). Messages are
                // therefore shown strictly in arrival order, even when one takes longer.
                _recvChain = _recvChain.ContinueWith(_ => HandleMessage(e), TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
                break;
        }
    }

    /// <summary>Wiadomości przetwarzane kolejno, jedna za drugą.</summary>
    Task _recvChain = Task.CompletedTask;

    /// <summary>Otwiera okno rozmowy z kontaktem.</summary>
    ChatForm OpenChat(long num, bool activate)
    {
        // An existing window is reused; a disposed one is replaced.
        if (_chats.TryGetValue(num, out var c) && !c.IsDisposed)
        {
            if (activate) { c.Show(); c.Activate(); }
            return c;
        }
        // For a group the key is negative and never in _contacts, so its chat starts as
        // ("offline", "").
        var (status, desc) = _contacts.GetValueOrDefault(num, ("offline", ""));
        var f = new ChatForm(_conn, _settings, _myNum, num, status, desc,
            num < 0 ? _groups.GetValueOrDefault(-num).Name : null,
            num < 0 ? () => (_groups.GetValueOrDefault(-num).Members ?? []).Where(m => m != _myNum).ToList() : null);
        _chats[num] = f;
        // Peer status is set only for one-to-one chats; group chats have no peer presence.
        if (num > 0) f.SetPeerStatus(status, desc, _last.GetValueOrDefault(num));
        f.FormClosed += (_, _) => _chats.Remove(num);
        f.CallClicked += n => _calls?.Start(n);
        f.StartPosition = FormStartPosition.Manual;
        // Cascades new windows to the right of the main window, after the new entry is added.
        // Example: with one chat open the offset is 20 px, and with five it wraps back to 0.
        f.Location = new Point(Right + 8 + 20 * (_chats.Count % 5), Top + 20 * (_chats.Count % 5));
        f.Show();
        if (activate) f.Activate();
        return f;
    }

    void Exit()
    {
        // _exit bypasses the tray-hide branch in FormClosing.
        _exit = true; // chodzi o okno główne; otwarte rozmowy zamykają się wraz z nim
        Close();
    }

    /// <summary>
    /// A negative peer is a group id, and it gets a "Grupa:" prefix.
    /// </summary>
    string TitleOf(long peer) => peer >= 0 ? _settings.NameOf(peer) : "Grupa: " + _groups.GetValueOrDefault(-peer).Name;

    void ShowHistory()
    {
        new HistoryForm(_myNum, _settings, TitleOf, n => OpenChat(n, true)).Show(this);
    }

    /// <summary>Kontekst dla powiadomienia: żeby było wiadomo, do jakiej rozmowy należy.</summary>
    void BalloonFor(long peer, ChatForm chat, string who, string text)
    {
        // No balloon when balloons are off, the tray is gone, or the user is already looking at
        // that chat.
        if (!_settings.Balloons || _tray == null || chat.ContainsFocus) return;
        // Group balloons name both the group and the sender. When the text parses as an
        // attachment, it is shown as a bracketed label with the file name instead of the raw text.
        _tray.Balloon(peer, peer < 0 ? TitleOf(peer) + " · " + who : who,
            Attach.Parse(text) is { } f ? "[" + (f.IsImage ? "zdjęcie" : "plik") + "] " + f.Name : text);
    }

    void ClearHistory()
    {
        // The default button is No, so pressing Enter does not wipe history. Only the history
        // stored on this computer is cleared.
        if (MessageBox.Show(this, "Usunąć całą zapisaną historię rozmów z tego komputera?\n(Wiadomości na serwerze i u rozmówców zostają.)",
                "Gawędka", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            History.Clear(_myNum);
    }

    /// <summary>
    /// Null when nothing is selected; otherwise the stored list value (negative for groups).
    /// </summary>
    long? Selected => _list.SelectedItem is long n ? n : null;

    void OpenSelected()
    {
        if (Selected is { } n) OpenChat(n, true);
    }

    void RenameSelected()
    {
        if (Selected is not { } n) return;
        string? name = Prompt.Ask(this, "Nazwa kontaktu", $"Nazwa dla {n} (puste = sam numer):",
            _settings.Aliases.GetValueOrDefault(n.ToString(), ""), 40);
        if (name == null) return;
        // An empty or whitespace-only name removes the alias, so the bare number is shown again.
        if (name.Trim() == "") _settings.Aliases.Remove(n.ToString());
        else _settings.Aliases[n.ToString()] = name.Trim();
        _settings.Save();
        // An open chat picks up the new name at once.
        if (_chats.TryGetValue(n, out var c)) c.UpdateTitle();
        Rebuild();
    }

    async Task AddContact()
    {
        // At most 12 characters; anything that long.TryParse rejects is refused before the server
        // is asked.
        string? s = Prompt.Ask(this, "Dodaj kontakt", "Numer kontaktu:", "", 12);
        if (s == null) return;
        if (!long.TryParse(s.Trim(), out long num)) { MessageBox.Show(this, "Numer musi być liczbą.", "Gawędka"); return; }
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "contact_add", ["num"] = num });
            if (!J.Ok(r)) { MessageBox.Show(this, J.Str(r, "err"), "Gawędka"); return; }
            // An offline placeholder shows the contact immediately; RefreshContacts then replaces
            // it with the server's data.
            if (!_contacts.ContainsKey(num)) _contacts[num] = ("offline", "");
            Rebuild();
            await RefreshContacts();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    async void ProcessAuthQueue()
    {
        // Only one loop drains the queue. Requests that arrive while a dialog is open are enqueued
        // and picked up by the running loop.
        if (_authBusy) return;
        _authBusy = true;
        try
        {
            while (_authQueue.Count > 0)
            {
                long from = _authQueue.Dequeue();
                var ans = MessageBox.Show(this, $"{_settings.NameOf(from)} chce dodać Cię do kontaktów.\n\n" +
                    "Tak = zaakceptuj (zobaczycie swoje statusy)\nNie = odrzuć\nAnuluj = zdecyduję później",
                    "Gawędka", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel sends nothing to the server, and the number has already been removed from
                // the queue.
                if (ans == DialogResult.Cancel) continue;
                try
                {
                    await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = ans == DialogResult.Yes ? "auth_accept" : "auth_reject", ["num"] = from });
                    // Accepting refreshes the list so the new contact appears with its status.
                    if (ans == DialogResult.Yes) await RefreshContacts();
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
            }
        }
        finally { _authBusy = false; }
    }

    async Task HideSelected(bool hide)
    {
        if (Selected is not { } n) return;
        try
        {
            // The "on" flag chooses between hiding our status from this contact (true) and showing
            // it again (false).
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "hide", ["num"] = n, ["on"] = hide });
            if (!J.Ok(r)) MessageBox.Show(this, J.Str(r, "err"), "Gawędka");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    async Task BlockSelected()
    {
        if (Selected is not { } n) return;
        // A confirmation with a warning comes before the block command.
        if (MessageBox.Show(this, "Zablokować " + _settings.NameOf(n) + "? Jego wiadomości nie będą do Ciebie docierać, a Twój status zniknie dla niego.",
                "Gawędka", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "block", ["num"] = n });
            if (!J.Ok(r)) MessageBox.Show(this, J.Str(r, "err"), "Gawędka");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    async Task ShowBlocked()
    {
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "blocklist" });
            var nums = new List<long>();
            if (r.TryGetProperty("nums", out var arr))
                foreach (var n in arr.EnumerateArray()) nums.Add(n.GetInt64());
            if (nums.Count == 0) { MessageBox.Show(this, "Nikogo nie zablokowano.", "Gawędka"); return; }
            using Form f = new() { Text = "Zablokowani", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(260, 220),
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
            ListBox lb = new() { Dock = DockStyle.Top, Height = 170 };
            // Rows are added in the same order as nums, so a row index is also an index into nums.
            // The number is added in brackets only when an alias differs from it.
            foreach (var n in nums) lb.Items.Add(_settings.NameOf(n) + (_settings.NameOf(n) != n.ToString() ? $" ({n})" : ""));
            Button unblock = new() { Text = "Odblokuj", Left = 10, Top = 180, Width = 110 };
            Button close = new() { Text = "Zamknij", Left = 140, Top = 180, Width = 110, DialogResult = DialogResult.Cancel };
            unblock.Click += async (_, _) =>
            {
                int i = lb.SelectedIndex;
                if (i < 0) return;
                long n = nums[i];
                try
                {
                    var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "unblock", ["num"] = n });
                    if (!J.Ok(r)) { MessageBox.Show(f, J.Str(r, "err"), "Gawędka"); return; }
                }
                catch (Exception ex) { MessageBox.Show(f, ex.Message, "Gawędka"); return; }
                // Both removals use the index read before the call, which keeps the list box and
                // nums aligned even when the selection moved meanwhile.
                nums.RemoveAt(i); lb.Items.RemoveAt(i);
            };
            f.Controls.AddRange([lb, unblock, close]);
            f.CancelButton = close;
            f.ShowDialog(this);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    async Task RemoveSelected()
    {
        if (Selected is not { } n) return;
        if (MessageBox.Show(this, "Usunąć " + _settings.NameOf(n) + " z listy?", "Gawędka",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "contact_del", ["num"] = n });
            // The contact is removed locally only after the server confirms.
            if (J.Ok(r)) { _contacts.Remove(n); Rebuild(); }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    async Task HandleMessage(JsonElement e)
    {
        long from = J.Num(e, "from");
        long gid = J.Num(e, "group");
        // Unseal returns the plain text and whether the message was end-to-end encrypted; the flag
        // is passed on to the chat.
        var (text, secure) = await E2ESession.Unseal(_conn, from, J.Str(e, "body"));
        if (gid > 0)
        {
            // A message for an unknown group triggers one refresh. If the group is still unknown
            // afterwards, the message is dropped.
            if (!_groups.ContainsKey(gid)) await RefreshGroups();
            if (_groups.ContainsKey(gid))
            {
                // Group chats use the negated id as their key and show the sender's name on each
                // message.
                var ch = OpenChat(-gid, false);
                ch.ReceiveFrom(_settings.NameOf(from), text, J.Num(e, "ts"), secure);
                BalloonFor(-gid, ch, _settings.NameOf(from), text);
            }
            return;
        }
        // A direct message from someone not on the list adds an offline placeholder, so the sender
        // appears in the list.
        if (!_contacts.ContainsKey(from)) { _contacts[from] = ("offline", ""); Rebuild(); }
        var chat = OpenChat(from, false);
        chat.Receive(text, J.Num(e, "ts"), secure);
        BalloonFor(from, chat, _settings.NameOf(from), text);
    }

    async Task RefreshGroups()
    {
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "group_list" });
            // A failed or malformed reply empties the group list; an exception (caught below)
            // keeps the previous one.
            if (!J.Ok(r) || !r.TryGetProperty("groups", out var arr)) { _groups.Clear(); Rebuild(); return; }
            _groups.Clear();
            foreach (var g in arr.EnumerateArray())
            {
                var members = new List<long>();
                if (g.TryGetProperty("members", out var m)) foreach (var n in m.EnumerateArray()) members.Add(n.GetInt64());
                // Group id → (name, owner number, member numbers); the member list is empty when
                // "members" is missing.
                _groups[J.Num(g, "id")] = (J.Str(g, "name"), J.Num(g, "owner"), members);
            }
            Rebuild();
            // Grupy już nie ma — jej okno rozmowy nie ma sensu.
            foreach (var kv in _chats.ToList())
                if (kv.Key < 0 && !_groups.ContainsKey(-kv.Key)) kv.Value.Close();
        }
        catch { /* nieistotne */ }
    }

    async Task NewGroup()
    {
        // Only numbers on the contact list can be picked.
        if (_contacts.Count == 0)
        {
            MessageBox.Show(this, "Najpierw dodaj kontakty. Do grupy można zaprosić tylko osoby, które zaakceptowały Twoją prośbę.", "Gawędka");
            return;
        }
        // Sorted by display name, ignoring case. The checklist below is filled in this order, so a
        // checked index maps straight back into friends.
        var friends = _contacts.Keys.OrderBy(k => _settings.NameOf(k), StringComparer.CurrentCultureIgnoreCase).ToList();
        using Form f = new() { Text = "Nowa grupa", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(320, 360) };
        f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = f.MinimizeBox = false;
        TextBox tb = new() { Left = 10, Top = 28, Width = 300, MaxLength = 40 };
        CheckedListBox lb = new() { Left = 10, Top = 80, Width = 300, Height = 220, CheckOnClick = true };
        foreach (var k in friends) lb.Items.Add(_settings.NameOf(k) + (_settings.NameOf(k) != k.ToString() ? $" ({k})" : ""));
        Button ok = new() { Text = "Utwórz", Left = 130, Top = 315, Width = 85, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Anuluj", Left = 225, Top = 315, Width = 85, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange([new Label { Text = "Nazwa grupy:", Left = 10, Top = 8, AutoSize = true }, tb,
            new Label { Text = "Kto ma w niej być:", Left = 10, Top = 62, AutoSize = true }, lb, ok, cancel]);
        f.AcceptButton = ok; f.CancelButton = cancel;
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var members = lb.CheckedIndices.Cast<int>().Select(i => friends[i]).ToList();
        // Validation happens after the dialog closes; an empty name or no members cancels without
        // contacting the server.
        if (tb.Text.Trim() == "" || members.Count == 0) { MessageBox.Show(this, "Podaj nazwę i zaznacz co najmniej jedną osobę.", "Gawędka"); return; }
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "group_create", ["name"] = tb.Text.Trim(), ["members"] = members });
            if (!J.Ok(r)) { MessageBox.Show(this, J.Str(r, "err"), "Gawędka"); return; }
            await RefreshGroups();
            // The reply's "group" id is negated to open the new group's chat after the refresh has
            // loaded it.
            OpenChat(-J.Num(r, "group"), true);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    async Task AddToGroup()
    {
        // Works only on a group row known to _groups (negative value); the server is sent the
        // positive id.
        if (Selected is not { } g || g >= 0 || !_groups.TryGetValue(-g, out var grp)) return;
        // Only the owner may add members; other members get a message here and no command is sent.
        if (grp.Owner != _myNum) { MessageBox.Show(this, "Tylko właściciel grupy może dodawać osoby.", "Gawędka"); return; }
        string? s = Prompt.Ask(this, "Dodaj osobę do grupy", "Numer osoby (musi zaakceptować Twoją prośbę):", "", 100);
        // Cancelling or entering a non-number ends the method silently.
        if (s == null || !long.TryParse(s.Trim(), out long num)) return;
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "group_add", ["gid"] = -g, ["num"] = num });
            if (!J.Ok(r)) MessageBox.Show(this, J.Str(r, "err"), "Gawędka");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    async Task LeaveGroup()
    {
        if (Selected is not { } g || g >= 0 || !_groups.TryGetValue(-g, out var grp)) return;
        if (MessageBox.Show(this, "Opuścić grupę „" + grp.Name + "”?", "Gawędka", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Nothing changes locally here; the group disappears when _groups is next rebuilt by
        // RefreshGroups.
        try { await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "group_leave", ["gid"] = -g }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    void SetContact(JsonElement c)
    {
        long num = J.Num(c, "num");
        // Fills all three per-contact maps, then asks Avatars for the given version. The repaint
        // callback runs when an image arrives.
        _contacts[num] = (J.Str(c, "status"), J.Str(c, "desc"));
        _last[num] = J.Num(c, "last");
        _av[num] = J.Num(c, "av");
        Avatars.Ensure(_conn, num, _av[num], RepaintList);
    }

    /// <summary>Lista rozmów pobiera awatary w tle — odśwież ją, kiedy któryś dojdzie.</summary>
    void RepaintList()
    {
        // The callback may come off the UI thread. It is skipped once the form is disposed, and
        // otherwise repaints through BeginInvoke.
        if (!IsDisposed) BeginInvoke(() => _list.Invalidate());
    }

    async Task ChooseAvatar()
    {
        using OpenFileDialog dlg = new() { Title = "Wybierz zdjęcie na awatar", Filter = "Obrazy|*.png;*.jpg;*.jpeg;*.gif;*.bmp|Wszystkie pliki|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Avatars.Prepare turns the chosen file into bytes for upload; any failure, local or
            // server-side, is reported in the message box.
            byte[] data = Avatars.Prepare(dlg.FileName);
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "avatar_set", ["data"] = data });
            MessageBox.Show(this, J.Ok(r) ? "Awatar ustawiony. Widzą go osoby, które zaakceptowały Cię na swojej liście." : J.Str(r, "err"), "Gawędka");
        }
        catch (Exception ex) { MessageBox.Show(this, "Nie udało się ustawić awatara: " + ex.Message, "Gawędka"); }
    }

    async Task RemoveAvatar()
    {
        try
        {
            // The server reply is checked; the image in the list changes only when an "avatar"
            // event arrives.
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "avatar_del" });
            if (!J.Ok(r)) MessageBox.Show(this, J.Str(r, "err"), "Gawędka");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    async Task RefreshContacts()
    {
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "contacts" });
            // A failed reply leaves the current list untouched. Unlike the "contacts" event, this
            // path never empties the list on bad data.
            if (!J.Ok(r) || !r.TryGetProperty("contacts", out var arr)) return;
            _contacts.Clear();
            foreach (var c in arr.EnumerateArray()) SetContact(c);
            Rebuild();
        }
        catch { /* nieistotne */ }
    }

    async Task PushStatus()
    {
        // Ignored before Load. Otherwise the status bar updates first, so the change shows even if
        // the server call fails.
        if (_loading) return;
        _statusBar.Status = _myStatus;
        _statusBar.Desc = _myDesc;
        _statusBar.Invalidate();
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?>
            {
                ["cmd"] = "status", ["status"] = _myStatus, ["desc"] = _myDesc
            });
            if (!J.Ok(r)) MessageBox.Show(this, J.Str(r, "err"), "Gawędka");
        }
        catch { /* nieistotne */ }
    }

    /// <summary>
    /// Sort order: available, busy, away, then everything else (invisible, offline or unknown
    /// codes).
    /// </summary>
    static int Rank(string st) => st switch
    {
        "available" => 0, "busy" => 1, "away" => 2, _ => 3
    };

    /// <summary>Buduje listę posortowaną: najpierw dostępni, potem reszta, na końcu grupy.</summary>
    void Rebuild()
    {
        // The selected value is kept so the selection survives rebuilding, which changes row
        // positions.
        long? sel = Selected;
        _list.BeginUpdate();
        _list.Items.Clear();
        // Posortowane: dostępni, potem reszta, w każdej grupie po nazwie.
        foreach (long k in _contacts.Keys.OrderBy(k => Rank(_contacts[k].Status)).ThenBy(k => _settings.NameOf(k), StringComparer.CurrentCultureIgnoreCase))
            _list.Items.Add(k);
        foreach (long g in _groups.Keys.OrderBy(k => _groups[k].Name, StringComparer.CurrentCultureIgnoreCase))
            _list.Items.Add(-g);
        // The old value is reselected only if it is still listed; a removed contact leaves no
        // selection.
        if (sel != null && _list.Items.Contains(sel.Value)) _list.SelectedItem = sel.Value;
        _list.EndUpdate();
        UpdateBanner();
    }

    void DrawAvatar(Graphics g, Rectangle r, long num, string title, bool dim)
    {
        // Groups (num ≤ 0) never have an avatar image and always get the letter tile.
        var av = num > 0 ? Avatars.Get(num) : null;
        if (av != null)
        {
            // Awatar z serwera: skalowany do kwadratu, ew. przyciemniony dla offline.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(av, r);
            // Offline contacts are washed out with semi-transparent white (alpha 110).
            if (dim) using (SolidBrush sh = new(Color.FromArgb(110, Color.White))) g.FillRectangle(sh, r);
        }
        else
        {
            // Bez awatara — kwadrat z kolorem wyprowadzonym z numeru i pierwszą literą nazwy.
            int hue = (int)(Math.Abs(num) * 2654435761 % 360);
            using (SolidBrush bg = new(dim ? Color.FromArgb(205, 205, 205) : ColorFromHue(hue))) g.FillRectangle(bg, r);
            // The first letter of the title, upper-cased; an empty title gives "?".
            string initial = title.Length > 0 ? char.ToUpperInvariant(title[0]).ToString() : "?";
            // On the first paint _bold is still null (DrawContact creates it after this call), so
            // the control's font is used.
            TextRenderer.DrawText(g, initial, _bold ?? Font, r, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        using Pen pen = new(Color.FromArgb(150, 150, 150));
        // Width and height are reduced by one so the border stays inside the rectangle.
        g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
    }

    static Color ColorFromHue(int hue)
    {
        // Prosta konwersja HSL → RGB: kwadrat o barwie zależnej od numeru.
        double h = hue / 60.0;
        // Lightness is fixed, and m lifts every channel. Example: hue 90 gives h 1.5 and chroma
        // 0.22, so case 1 gives (0.22, 0.44, 0); adding 0.35 gives RGB (145, 201, 89).
        double l = 0.44, chroma = l * (1 - Math.Abs(h % 2 - 1));
        var (r, g, b) = (int)h switch
        {
            0 => (l, chroma, 0.0), 1 => (chroma, l, 0.0), 2 => (0.0, l, chroma),
            3 => (0.0, chroma, l), 4 => (chroma, 0.0, l), _ => (l, 0.0, chroma),
        };
        const double m = 0.35;
        return Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
    }

    /// <summary>Wiersz kontaktu: ikona statusu, awatar, nazwa pogrubiona i pod nią opis lub czas ostatniej obecności.</summary>
    void DrawContact(object? sender, DrawItemEventArgs e)
    {
        // Any non-long item (or index -1) is painted as plain background.
        if (e.Index < 0 || _list.Items[e.Index] is not long num) { e.DrawBackground(); return; }
        bool selected = (e.State & DrawItemState.Selected) != 0;
        var (status, desc) = _contacts.GetValueOrDefault(num, ("offline", ""));
        string title = _settings.NameOf(num);
        // A group row shows as available and uses the group name plus its member count as the
        // description.
        if (num < 0 && _groups.TryGetValue(-num, out var grp)) { status = "available"; title = grp.Name; desc = "grupa · " + grp.Members.Count + " osób"; }
        Graphics g = e.Graphics;
        using (SolidBrush bg = new(selected ? Xp.Selection : Color.White)) g.FillRectangle(bg, e.Bounds);

        int icon = (int)(Font.Height * 1.3);
        // This vertical margin is reused as horizontal padding around the icon and avatar.
        // Example: a 38 px row with a 16 px icon gives 11, so the icon sits at x+11, the 32 px
        // avatar at x+38 and the text 11 px past the avatar.
        int iconTop = (e.Bounds.Height - icon) / 2;
        Icons.Draw(g, new Rectangle(e.Bounds.X + iconTop, e.Bounds.Y + iconTop, icon, icon), Icons.ForStatus(status));

        int avSize = e.Bounds.Height - 6;
        Rectangle aRect = new(e.Bounds.X + iconTop * 2 + icon, e.Bounds.Y + 3, avSize, avSize);
        DrawAvatar(g, aRect, num, title, status == "offline");

        // The fonts are created on the first paint and reused afterwards.
        _bold ??= new Font(Font, FontStyle.Bold);
        _small ??= new Font("Tahoma", 7.5f);
        Color name = selected ? Color.White : status == "offline" ? Color.Gray : Color.Black;
        Color meta = selected ? Color.FromArgb(220, 230, 250) : Color.FromArgb(90, 90, 90);
        int tx = aRect.Right + iconTop, tw = e.Bounds.Right - tx - 4;
        // Online rows show the description. Offline contacts show their last-seen text instead,
        // and offline groups show nothing.
        string suffix = status != "offline" ? desc
            : num > 0 ? Avatars.LastText(_last.GetValueOrDefault(num)) : "";
        // With a second line, the name is bottom-aligned in the upper half and the detail
        // top-aligned in the lower half; otherwise the name is centred vertically.
        if (suffix != "")
        {
            int h = e.Bounds.Height / 2;
            TextRenderer.DrawText(g, title, status == "offline" ? Font : _bold,
                new Rectangle(tx, e.Bounds.Y + 1, tw, h), name,
                TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, suffix, _small, new Rectangle(tx, e.Bounds.Y + h + 1, tw, h - 1),
                meta, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
        else
        {
            TextRenderer.DrawText(g, title, status == "offline" ? Font : _bold, new Rectangle(tx, e.Bounds.Y, tw, e.Bounds.Height), name,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// The clickable bar showing our own status; MainForm opens the status menu when it is clicked.
    /// Status and Desc are set directly by MainForm, which then calls Invalidate.
    /// </summary>
    sealed class StatusBar : Control
    {
        public string Status = "available";
        public string Desc = "";
        bool _hot;

        public StatusBar()
        {
            // Fully owner-painted and double-buffered, and repainted on resize so the text
            // ellipsis follows the width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The hover flag changes the background colour on the next paint.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(_hot ? Color.FromArgb(246, 244, 232) : Xp.Body);
            using (Pen p = new(Color.FromArgb(172, 168, 153))) g.DrawLine(p, 0, 0, Width, 0);
            int icon = (int)(Font.Height * 1.3);
            int top = (Height - icon) / 2;
            // The icon is centred vertically, and the text starts to its right.
            Icons.Draw(g, new Rectangle(top + 2, top + 1, icon, icon), Icons.ForStatus(Status));
            // The status label is followed by the description after a dash, when there is one.
            string text = Icons.Label(Status) + (Desc != "" ? " — " + Desc : "");
            TextRenderer.DrawText(g, text, Font, new Rectangle(top + icon + 8, 1, Width - top - icon - 10, Height - 1),
                Color.Black, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }
}
