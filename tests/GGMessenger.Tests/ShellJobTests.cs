// Jobs around the main window: history, settings, tray, updates, retro phones, voice calls, About.
using System.Reflection;
using System.Text.Json;

namespace GGMessenger.Tests;

[Collection("app")]
public class ShellJobTests
{
    /// <summary>
    /// These flags reach protected and private instance members of forms through reflection.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>A mouse press on a form (the tray balloons react to it).</summary>
    static void Press(Form f) => Ui.Do(f, () => typeof(Control).GetMethod("OnMouseDown", Hidden)!.Invoke(f, [new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)]));

    /// <summary>
    /// Posts the click rather than waiting for it, so the test thread stays free to handle whatever
    /// the button opens.
    /// </summary>
    static void Button(Form f, string text) => Ui.Post(f, () => Ui.All<XpButton>(f).First(b => b.Text == text).PerformClick());

    [Fact]
    public void HistoryShowsOpensClearsAndStopsWhenSavingIsOff()
    {
        using Server s = new(2);
        long me = s.Users[0], b = s.Users[1];
        Peer.Befriend(s, me, b);
        using App app = new(s, me);
        var main = app.Main;
        using Peer p = new(s, b);
        // _chats maps a peer number to its open chat window; reading it shows which conversations
        // are open.
        var chats = Ui.Field<Dictionary<long, ChatForm>>(main, "_chats");
        // Receive has the peer send one message, waits for the chat window it opens and closes
        // that window, so only stored history remains.
        void Receive(string text)
        {
            p.Call("msg", ("to", me), ("body", text), ("cid", 1));
            var chat = Ui.Wait<ChatForm>();
            Ui.Do(chat, chat.Close);
        }
        HistoryForm Open()
        {
            // Sends Ctrl+F through ProcessCmdKey as a WM_KEYDOWN (0x100) message, which opens the
            // history window.
            Ui.Do(main, () => typeof(Form).GetMethod("ProcessCmdKey", Hidden)!.Invoke(main, [Message.Create(main.Handle, 0x100, (IntPtr)Keys.F, IntPtr.Zero), Keys.Control | Keys.F]));
            return Ui.Wait<HistoryForm>();
        }
        string Rows(HistoryForm h) => Ui.Get(h, () => string.Join("|", Ui.Field<ListBox>(h, "_list").Items.Cast<string>()));

        Receive("stara rozmowa");
        var h = Open();
        // The peer list has one row: two spaces followed by the peer's number.
        Assert.Equal("  " + b, Rows(h));
        // The text box ends with the stored line, written as number, colon, message.
        Assert.EndsWith(b + ": stara rozmowa", Ui.Get(h, () => Ui.Field<TextBox>(h, "_text").Text));
        // Opening a conversation from history adds the peer to _chats.
        Button(h, "Otwórz rozmowę");
        Ui.Until(() => Ui.Get(main, () => chats.ContainsKey(b)), what: "rozmowa z historii");
        Ui.Do(main, () => { chats[b].Close(); h.Close(); });

        // Deleting history asks for confirmation; after Yes, this user's stored peer list becomes
        // empty.
        Ui.Click(main, "Usuń zapisaną historię…");
        Ui.Answer("Usunąć całą zapisaną historię", DialogResult.Yes);
        Ui.Until(() => History.Peers(me).Count == 0, what: "usunięcie");
        h = Open();
        Assert.Equal("  (brak zapisanej historii)", Rows(h));
        Ui.Do(h, h.Close);

        // Saving is switched off so the next message is not stored. The last step switches it back
        // on, because settings outlive this app instance.
        Ui.Do(main, () => Ui.Menu(main, "Zapisuj historię rozmów").PerformClick());
        Receive("bez zapisu");
        h = Open();
        Assert.Equal("  (brak zapisanej historii)", Rows(h));
        Ui.Do(h, h.Close);
        Ui.Do(main, () => Ui.Menu(main, "Zapisuj historię rozmów").PerformClick());
    }

    [Fact]
    public void SettingsAreKeptAcrossRestarts()
    {
        using Server s = new(1);
        // Each run clicks every toggle once, flipping all of them, and then picks one update mode
        // item.
        string[] toggles = ["Dźwięki", "Wysyłaj „pisze…”", "Zapisuj historię rozmów", "Dymki o nowych wiadomościach", "Zamknięcie okna chowa program do zasobnika"];
        void Set(App a, string mode)
        {
            foreach (string t in toggles.Append(mode)) Ui.Do(a.Main, () => Ui.Menu(a.Main, t).PerformClick());
        }
        bool Checked(App a, string item) => Ui.Get(a.Main, () => Ui.Menu(a.Main, item).Checked);
        // The first run turns the toggles off and picks Wyłączone, which Settings.Load reads back
        // as UpdateMode 0.
        using (App a = new(s, s.Users[0])) Set(a, "Wyłączone");
        var st = Settings.Load();
        Assert.False(st.Sounds || st.SendTyping || st.SaveHistory || st.Balloons || st.TrayOnClose);
        Assert.Equal(0, st.UpdateMode);
        // The second run opens with everything unchecked, as saved. It then flips the toggles back
        // on and picks the asking mode, which is stored as UpdateMode 1.
        using (App a = new(s, s.Users[0]))
        {
            Assert.DoesNotContain(toggles, t => Checked(a, t));
            Assert.True(Checked(a, "Wyłączone") && !Checked(a, "Pytaj przed pobraniem"));
            Set(a, "Pytaj przed pobraniem");
        }
        st = Settings.Load();
        Assert.True(st.Sounds && st.SendTyping && st.SaveHistory && st.Balloons && st.TrayOnClose);
        Assert.Equal(1, st.UpdateMode);
    }

    [Fact]
    public void TrayHidesOnCloseShowsBalloonsCountsUnreadAndEnds()
    {
        using Server s = new(2);
        long me = s.Users[0], b = s.Users[1];
        Peer.Befriend(s, me, b);
        using App app = new(s, me);
        var main = app.Main;
        // The tray icon is reached through the _icon field of the private _tray object.
        var icon = Ui.Field<NotifyIcon>(Ui.Field<object>(main, "_tray"), "_icon");
        // Clicks a tray menu item by its text, posted to the UI thread.
        void Tray(string item) => Ui.Post(main, () => icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick());
        void CloseMain()
        {
            Ui.Do(main, main.Close);
            Ui.Until(() => !Ui.Get(main, () => main.Visible), what: "okno w zasobniku");
        }
        bool Hint(Form f) => f.Text.StartsWith("Program działa dalej w zasobniku.");

        // The first close hides the window and shows a hint balloon, which a mouse press
        // dismisses; the later close shows no hint.
        CloseMain();
        Press(Ui.Wait<Form>(Hint));
        using Peer p = new(s, b);
        // This message opens a chat window that stays open for now.
        p.Call("msg", ("to", me), ("body", "raz"), ("cid", 1));
        var chat = Ui.Wait<ChatForm>();
        Tray("Pokaż Gawędkę");
        Ui.Until(() => Ui.Get(main, () => main.Visible), what: "okno z zasobnika");
        CloseMain();
        Assert.DoesNotContain(Ui.Forms(), Hint);

        // With the window hidden, a new message shows a balloon titled with its text, and the tray
        // tooltip counts one unread message.
        p.Call("msg", ("to", me), ("body", "dwa"), ("cid", 2));
        var balloon = Ui.Wait<Form>(f => f.Text == "dwa");
        Ui.Until(() => Ui.Get(main, () => icon.Text) == "Gawędka — nieprzeczytane: 1", what: "licznik");
        // Closing the peer's chat clears the count. Pressing the balloon then opens a new chat
        // window.
        Ui.Do(chat, chat.Close);
        Ui.Until(() => Ui.Get(main, () => icon.Text) == "Gawędka", what: "licznik zero");
        Press(balloon);
        Ui.Wait<ChatForm>(f => f != chat);
        // The tray's exit item ends the program, while closing the window only hides it.
        Tray("Zakończ");
        Ui.Until(() => app.Ended, what: "koniec programu");
    }

    [Fact]
    public void UpdatesSayCurrentOrDownloadCheckAndOfferToInstall()
    {
        using (Server s0 = new(1))
        using (App a0 = new(s0, s0.Users[0]))
        {
            // The server offers no update, so the check reports the current version, 1.0.0.
            Ui.Click(a0.Main, "Sprawdź aktualizacje…");
            Assert.Contains("(1.0.0)", Ui.Answer("Masz najnowszą wersję"));
        }
        // 300,000 random bytes are served as version 9.9.9, which the dialog shows as 0.3 MB.
        string update = Path.GetTempFileName();
        byte[] bytes = new byte[300_000];
        new Random(1).NextBytes(bytes);
        File.WriteAllBytes(update, bytes);
        using Server s = new(1, $"--update \"{update}\" --update-version 9.9.9");
        File.Delete(update);
        using App app = new(s, s.Users[0]);
        var main = app.Main;
        // In this mode the background check downloads without a message box and leaves the main
        // title unchanged.
        Ui.Do(main, () => Ui.Menu(main, "Pobieraj i instaluj przy zamknięciu").PerformClick());
        // The background check 4 s after the start downloads without asking in this mode.
        string file = Path.Combine(PinStore.Dir, "update", "GGMessenger-9.9.9.exe");
        // Waits up to 20 s for the full file in the update folder under PinStore.Dir.
        Ui.Until(() => File.Exists(file) && new FileInfo(file).Length == bytes.Length && Ui.Get(main, () => main.Text) == "Gawędka", 20_000, "pobranie w tle");
        Assert.DoesNotContain(Ui.Forms(), f => f.GetType().Name.Contains("MessageBox"));
        File.Delete(file);

        // The manual check asks before downloading, then offers to install the checked file.
        Ui.Click(main, "Sprawdź aktualizacje…");
        Ui.Answer("Dostępna nowa wersja 9.9.9 (masz 1.0.0, 0.3 MB)", DialogResult.Yes);
        Ui.Answer("Wersja 9.9.9 jest pobrana i sprawdzona.", DialogResult.Yes);
        // Under the test host there is no program file to replace: the program says where the file is.
        Assert.EndsWith(file, Ui.Answer("Nie można zainstalować automatycznie"));
        Assert.Equal(bytes, File.ReadAllBytes(file));
        // Restores the asking mode, since settings carry over to later tests.
        Ui.Do(main, () => Ui.Menu(main, "Pytaj przed pobraniem").PerformClick());
    }

    [Fact]
    public void PhonePairsWithTheShownCodeAndIsRemoved()
    {
        using Server s = new(1);
        long me = s.Users[0];
        using App app = new(s, me);
        Ui.Click(app.Main, "Telefony retro…");
        var dv = Ui.Wait<DevicesForm>();
        var list = Ui.Get(dv, () => Ui.All<ListBox>(dv).First());
        // Rows waits until the list holds exactly one row that starts with the given text.
        void Rows(string row) => Ui.Until(() => Ui.Get(dv, () => list.Items.Count == 1 && ((string)list.Items[0]).StartsWith(row)), what: row);
        Rows("  (brak sparowanych telefonów)");

        Button(dv, "Dodaj telefon…");
        // The name prompt is answered with W595, which later appears in the paired row.
        Ui.Prompt("Nowy telefon", "W595");
        var pf = Ui.Wait<PairForm>();
        var boxes = Ui.Get(pf, () => Ui.All<XpTextBox>(pf).Select(t => t.Text).ToList());
        // The pairing code is six digits, shown as two groups of three.
        Assert.Matches(@"^\d{3} \d{3}$", boxes[0]);
        string pin = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(PinStore.Dir, "server_pins.json")))![s.Address];
        // The second box shows the first 20 characters of the server pin stored for this address,
        // split into five groups of four.
        Assert.Equal(string.Join(" ", Enumerable.Range(0, 5).Select(i => pin.Substring(i * 4, 4))), boxes[1]);
        // The countdown must already read below five minutes, shown as 4:.
        Ui.Until(() => Ui.Get(pf, () => Ui.All<Label>(pf).Any(l => l.Text.StartsWith("Czekam na telefon… kod wygaśnie za 4:"))), what: "odliczanie");

        // A bare connection acts as the phone and pairs using the code with its space removed and
        // an empty label.
        using (Conn phone = Conn.ConnectAsync(s.Address).GetAwaiter().GetResult())
            Assert.True(J.Ok(phone.CallAsync(new() { ["cmd"] = "pair", ["num"] = me, ["code"] = boxes[0].Replace(" ", ""), ["label"] = "" }).Result));
        Ui.Answer("Telefon sparowany.");
        Rows("  1.  W595   (dodany ");
        // After pairing, the pair window is either disposed or hidden.
        Assert.True(pf.IsDisposed || !Ui.Get(pf, () => pf.Visible));

        Ui.Do(dv, () => list.SelectedIndex = 0);
        // Removing the phone asks for confirmation and empties the list again.
        Button(dv, "Usuń");
        Ui.Answer("Usunąć ten telefon?", DialogResult.Yes);
        Rows("  (brak sparowanych telefonów)");
        Button(dv, "Zamknij");
        Ui.Until(() => dv.IsDisposed, what: "zamknięcie listy");
    }

    [Fact]
    public void CallsWithoutWebView2TellOnceAndRejectAnOffer()
    {
        using Server s = new(2);
        long me = s.Users[0], b = s.Users[1];
        Peer.Befriend(s, me, b);
        using App app = new(s, me);
        var main = app.Main;
        var list = Ui.Field<ListBox>(main, "_list");
        Ui.Until(() => Ui.Get(main, () => list.Items.Contains(b)), what: "kontakt");
        Ui.Do(main, () => list.SelectedItem = b);
        Ui.Click(main, "Rozmowa");
        // Without the runtime, pressing call shows a notice once, and the test answers it before
        // the offer arrives.
        Button(Ui.Wait<ChatForm>(), "Zadzwoń");
        Ui.Answer("Połączenia głosowe wymagają Microsoft Edge WebView2 Runtime");
        // A second message box would hold the rejection back until it is answered.
        using Peer p = new(s, b);
        // An incoming offer with cid 7 must be sent back to the peer as a reject carrying the same
        // cid.
        p.Call("call", ("to", me), ("ck", "offer"), ("cid", 7), ("body", ""));
        p.Wait("call", e => J.Str(e, "ck") == "reject" && J.Num(e, "cid") == 7);
    }

    [Fact]
    public void AboutShowsTheVersion()
    {
        using Server s = new(1);
        using App app = new(s, s.Users[0]);
        // At the opening size the menu bar shows "Pomoc" rather than hiding it past its edge.
        Assert.True(Ui.Get(app.Main, () => Ui.Menu(app.Main, "Pomoc") is var m && m.Placement == ToolStripItemPlacement.Main && m.Owner.ClientRectangle.Contains(m.Bounds)));
        // The About box text starts with the program name and version 1.0.0 on its first line.
        Ui.Click(app.Main, "O programie");
        Assert.StartsWith("Gawędka 1.0.0\n", Ui.Answer("Gawędka", caption: "O programie"));
    }
}
