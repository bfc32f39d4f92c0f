// Jobs 7–10 and 17: one-to-one and group chats, emoji, attachments and the security number, driven
// through MainForm and ChatForm against the stub server, with a Peer (end-to-end keys of its own)
// on the other side. ChatLog's messages are read by reflection.
using System.Collections;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace GGMessenger.Tests;

/// <summary>
/// The "app" collection is declared in the harness with DisableParallelization, so these tests
/// never run at the same time as the other classes that start the program on its one shared UI
/// thread.
/// </summary>
[Collection("app")]
public class ChatJobTests
{
    /// <summary>
    /// Instance members, both public and non-public, so private fields of the program's forms and
    /// log can be read by name.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// V looks for a field with the name first. If no field matches, or the field holds null, it
    /// tries a property. When neither exists, it yields null.
    /// </summary>
    static object? V(object o, string n) => o.GetType().GetField(n, Any)?.GetValue(o) ?? o.GetType().GetProperty(n, Any)?.GetValue(o);
    static object Log(ChatForm f) => Ui.Field<object>(f, "_log");
    /// <summary>
    /// Msgs reads the log's private _msgs list on the chat window's thread and copies its items
    /// into a new list, so the test can enumerate it while the UI keeps adding messages.
    /// </summary>
    static List<object> Msgs(ChatForm f) => Ui.Get(f, () => ((IList)V(Log(f), "_msgs")!).Cast<object>().ToList());
    /// <summary>
    /// The cast throws if the member is missing or null, so a renamed flag fails loudly instead of
    /// reading as false.
    /// </summary>
    static bool B(ChatForm f, object m, string n) => Ui.Get(f, () => (bool)V(m, n)!);

    /// <summary>The newest message whose text holds this part, once it is shown.</summary>
    static object Last(ChatForm f, string part)
    {
        object? m = null;
        // The assignment inside the condition keeps the last match, so it can be returned once
        // Until stops polling (every 50 ms, up to 15 s).
        Ui.Until(() => (m = Msgs(f).LastOrDefault(x => ((string)V(x, "Text")!).Contains(part))) != null, what: part);
        return m!;
    }


    /// <summary>
    /// Rows hold contact numbers as long; group rows are negative group ids (see -gid below). The
    /// wait makes sure the row exists before SelectedItem is set.
    /// </summary>
    static void Select(App app, long row)
    {
        var list = Ui.Field<ListBox>(app.Main, "_list");
        Ui.Until(() => Ui.Get(list, () => list.Items.Contains(row)), what: "wiersz " + row);
        Ui.Do(list, () => list.SelectedItem = row);
    }

    /// <summary>"Rozmowa" on the row, as a user opens a chat.</summary>
    static ChatForm Open(App app, long row)
    {
        Select(app, row);
        Ui.Click(app.Main, "Rozmowa");
        // MainForm keeps its open chats in _chats, keyed by the same row number. The lookup runs
        // on the main form's thread because the dictionary is filled there.
        var chats = Ui.Field<Dictionary<long, ChatForm>>(app.Main, "_chats");
        ChatForm? f = null;
        Ui.Until(() => Ui.Get(app.Main, () => chats.TryGetValue(row, out f) && f.Visible), what: "rozmowa " + row);
        return f!;
    }

    /// <summary>Files dropped on the chat window, as from a file manager.</summary>
    static void Drop(ChatForm f, params string[] files) => Ui.Do(f, () => f.GetType().GetMethod("OnDragDrop", Any)!.Invoke(f,
        [new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)]));

    /// <summary>
    /// Filling the box and pressing send happen in one invoke, so no other UI work runs between the
    /// two steps.
    /// </summary>
    static void Say(ChatForm f, string text) => Ui.Do(f, () =>
    {
        Ui.Field<XpTextBox>(f, "_input").Text = text;
        Ui.Field<XpButton>(f, "_send").PerformClick();
    });


    /// <summary>
    /// A fresh private key for the peer is registered with the label "Telefon". The key id the
    /// server assigns comes back in "num" and is returned with the key.
    /// </summary>
    static (byte[] Priv, uint Kid) Register(Peer p)
    {
        var priv = E2E.NewPrivateKey();
        return (priv, (uint)J.Num(p.Call("e2e_register", ("pub", Convert.ToBase64String(E2E.PublicKey(priv))), ("label", "Telefon")), "num"));
    }

    /// <summary>The app's key as the server hands it out, once E2ESession has registered it.</summary>
    static E2E.Recipient AppKey(Peer p, long me)
    {
        E2E.Recipient? r = null;
        // Until the program has registered, MyPub may still be null or missing from the server's
        // list. The match then stays null and the poll repeats.
        Ui.Until(() => (r = p.Call("e2e_keys", ("members", new[] { me })).GetProperty("keys").EnumerateArray()
            .Select(k => new E2E.Recipient((uint)J.Num(k, "kid"), Convert.FromBase64String(J.Str(k, "pub"))))
            .FirstOrDefault(k => E2ESession.MyPub is { } mine && k.Pub.SequenceEqual(mine))) != null, what: "klucz programu");
        return r!;
    }

    [Fact]
    public void TextDeliveryTypingPadlockAndHistory()
    {
        using Server s = new(2);
        long me = s.Users[0], him = s.Users[1];
        Peer.Befriend(s, me, him);
        using Peer p = new(s, him);
        // priv and kid are the peer's own key. They open what the app sends and seal the replies.
        var (priv, kid) = Register(p);
        using App app = new(s, me);
        var key = AppKey(p, me);
        var chat = Open(app, him);

        Say(chat, "Cześć");
        // Typing must be awaited before the message. Peer.Wait drops every event it takes that
        // does not match, so waiting for the message first would discard the typing event.
        p.Wait("typing", e => J.Num(e, "from") == me);
        string body = J.Str(p.Wait("msg", e => J.Num(e, "from") == me), "body");
        // The body is sealed: it opens only with the peer's key id and private key together with
        // the app's public key.
        Assert.Equal("Cześć", Encoding.UTF8.GetString(E2E.Open(body, kid, priv, key.Pub)));
        var mine = Last(chat, "Cześć");
        // Delivered turns on only after the server acknowledges, so it is polled. Secure is
        // already set and is checked once.
        Ui.Until(() => B(chat, mine, "Delivered"), what: "✔");
        Assert.True(B(chat, mine, "Secure"));

        p.Call("typing", ("to", me), ("on", true));
        Ui.Until(() => Ui.Get(chat, () => chat.Text) == him + " (pisze…)", what: "pisze…");
        // The reply is sealed to the app's key alone, with cid 1.
        p.Call("msg", ("to", me), ("body", E2E.Seal(kid, priv, [key], Encoding.UTF8.GetBytes("Odpowiedź"))), ("cid", 1));
        Assert.True(B(chat, Last(chat, "Odpowiedź"), "Secure"));

        Ui.Do(chat, chat.Close);
        // Reopening the chat reloads the history from the computer. The two saved messages keep
        // Secure true, and the closing history note is not secure.
        chat = Open(app, him);
        Assert.Equal(["Cześć True", "Odpowiedź True", "Wyżej: wiadomości zapisane na tym komputerze. False"],
            Msgs(chat).Select(m => V(m, "Text") + " " + V(m, "Secure")));
    }

    [Fact]
    public void PickerInsertsTheFirstCodeAndCodesAreDrawnAsEmoji()
    {
        using Server s = new(2);
        Peer.Befriend(s, s.Users[0], s.Users[1]);
        using App app = new(s, s.Users[0]);
        var chat = Open(app, s.Users[1]);
        var input = Ui.Field<XpTextBox>(chat, "_input");
        Ui.Do(chat, () => Ui.Field<XpButton>(chat, "_emo").PerformClick());
        var picker = Ui.Wait<Form>(f => f.GetType().Name == "EmojiPicker");
        Ui.Do(picker, () =>
        {
            // For a cell of 20 this clicks (31, 11): one and a half cells across and half a cell
            // down.
            int cell = (int)V(picker, "_cell")!;   // the second icon of the first row
            picker.GetType().GetMethod("OnMouseClick", Any)!.Invoke(picker, [new MouseEventArgs(MouseButtons.Left, 1, 1 + cell * 3 / 2, 1 + cell / 2, 0)]);
        });
        // The picker inserts the first of the emoji's codes followed by a space.
        Assert.Equal(Emoji.All[1].Codes[0] + " ", Ui.Get(chat, () => input.Text));

        Say(chat, Ui.Get(chat, () => input.Text) + "i :)");
        var m = Last(chat, ":)");
        // OfType drops the runs without an Emo (plain text). Only the picked emoji and the one
        // drawn for ":)" remain, in order.
        Assert.Equal([Emoji.All[1].Name, "usmiech"], Ui.Get(chat, () =>
            ((IEnumerable)V(m, "Runs")!).Cast<object>().Select(r => V(r, "Emo")).OfType<Emoji.Def>().Select(d => d.Name).ToList()));
    }

    [Fact]
    public void FilesGoEncryptedAndReceivedCardsDownloadDecryptAndOpen()
    {
        using Server s = new(2);
        long me = s.Users[0], him = s.Users[1];
        Peer.Befriend(s, me, him);
        using Peer p = new(s, him);
        var (priv, kid) = Register(p);
        using App app = new(s, me);
        var key = AppKey(p, me);
        var chat = Open(app, him);
        // Got takes the next message the app sends to the peer, opens it with the peer's key and
        // parses the attachment text it carries.
        Attach Got() => Attach.Parse(Encoding.UTF8.GetString(E2E.Open(J.Str(p.Wait("msg", e => J.Num(e, "from") == me), "body"), kid, priv, key.Pub)))!;

        // a file and a picture dropped on the window (what "Plik…" sends too); Ctrl+V cannot be
        // driven here: Mono's clipboard holds no image data
        using Bitmap pic = new(40, 30);
        using MemoryStream png = new();
        pic.Save(png, ImageFormat.Png);
        string doc = Path.Combine(Path.GetTempPath(), "ggm-zał.txt"), photo = Path.ChangeExtension(doc, ".png");
        File.WriteAllText(doc, "tajne");
        File.WriteAllBytes(photo, png.ToArray());
        // Both files are dropped at once, but each goes as its own message. The text file comes
        // first, as the two Got calls below rely on.
        Drop(chat, doc, photo);
        var a = Got();
        // The server holds only the sealed blob. It is fetched whole (offset 0, the announced
        // size) and opened with the key carried in the message token.
        byte[] blob = p.Call("file_get", ("fid", a.Fid), ("off", 0), ("len", a.Size)).GetProperty("data").GetBytesFromBase64();
        Assert.Equal("tajne", Encoding.UTF8.GetString(E2E.OpenFile(E2E.KeyFromToken(a.Key)!, blob)));
        Assert.True(Got() is { IsImage: true, Key.Length: 43 });
        // After the drops, the title shows the contact's number and "(Dostępny)" again.
        Assert.Equal(him + " (Dostępny)", Ui.Get(chat, () => chat.Text));

        // Send does the peer's side of an upload: seal with a new file key, store with file_put,
        // then send an attachment message sealed to the app's key with cid 2.
        void Send(byte[] plain, string name)
        {
            var fk = E2E.NewFileKey();
            var sealedFile = E2E.SealFile(fk, plain);
            string fid = J.Str(p.Call("file_put", ("to", me), ("name", name), ("size", sealedFile.Length), ("off", 0), ("data", sealedFile), ("fid", "")), "fid");
            string text = Attach.Build("", fid, sealedFile.Length, Files.IsImageName(name), name, E2E.KeyToToken(fk));
            p.Call("msg", ("to", me), ("body", E2E.Seal(kid, priv, [key], Encoding.UTF8.GetBytes(text))), ("cid", 2));
        }
        Send(png.ToArray(), "fotka.png");
        var shown = Last(chat, "fotka.png");
        // The thumbnail is set only after more work by the program, so it is polled.
        Ui.Until(() => Ui.Get(chat, () => V(shown, "Thumb") != null), what: "podgląd");

        Send(Encoding.UTF8.GetBytes("list"), "list.txt");
        var card = (Attach)V(Last(chat, "list.txt"), "Att")!;
        // Files.PathFor gives where the card's file will be saved. It must not exist before the
        // click, or the wait below would prove nothing.
        string path = Files.PathFor(card);
        Assert.False(File.Exists(path));
        // The log's AttachmentClicked handler is invoked as a click would invoke it. Post is used
        // because it may end in a message box.
        Ui.Post(chat, () => ((Action<Attach>)V(Log(chat), "AttachmentClicked")!)(card));
        Ui.Until(() => File.Exists(path) && File.ReadAllText(path) == "list", what: "pobrany plik");
        // A no-op round trip through the chat's thread waits for the work queued before it.
        Ui.Get(chat, () => 0);   // Process.Start has run; under Mono it fails into a message box
        // An empty part matches any text, so any box that opened is closed.
        if (Ui.Forms().Any(f => f.GetType().Name.Contains("MessageBox"))) Ui.Answer("");
    }

    [Fact]
    public void GroupCreateMessageAddNonOwnerAndLeave()
    {
        using Server s = new(3);
        long me = s.Users[0], a = s.Users[1], b = s.Users[2];
        Peer.Befriend(s, me, a);
        Peer.Befriend(s, me, b);
        using Peer pa = new(s, a), pb = new(s, b);
        var (priv, kid) = Register(pa);
        // b's key is registered but not kept; only a's copies are opened.
        Register(pb);
        using App app = new(s, me);
        var key = AppKey(pa, me);
        string Opened(JsonElement e) => Encoding.UTF8.GetString(E2E.Open(J.Str(e, "body"), kid, priv, key.Pub));
        Select(app, a);   // the contacts are in

        Ui.Click(app.Main, "Nowa grupa…");
        var dlg = Ui.WaitTitle("Nowa grupa");
        Ui.Do(dlg, () =>
        {
            Ui.All<TextBox>(dlg).First().Text = "Paczka";
            var lb = Ui.All<CheckedListBox>(dlg).First();
            // The checklist items are the contacts' numbers as strings; a is found by its own
            // number.
            lb.SetItemChecked(lb.Items.IndexOf(a.ToString()), true);
            Ui.All<Button>(dlg).First(x => x.Text == "Utwórz").PerformClick();
        });
        var chat = Ui.Wait<ChatForm>(f => f.Text == "Grupa: Paczka");
        // a belongs to only this one group at this point, so the first entry is it.
        long gid = J.Num(pa.Call("group_list").GetProperty("groups")[0], "id");

        Select(app, -gid);
        Ui.Click(app.Main, "Dodaj osobę do grupy…");
        // Adding b by number makes the server send b a "group" event, awaited before the group
        // message is sent.
        Ui.Prompt("Dodaj osobę do grupy", b.ToString());
        pb.Wait("group");
        Say(chat, "Dzień dobry");
        Assert.Equal("Dzień dobry", Opened(pa.Wait("msg", e => J.Num(e, "group") == gid)));
        pb.Wait("msg", e => J.Num(e, "group") == gid);
        // every member has keys, so a dropped file goes encrypted as in a one-to-one chat
        string doc = Path.Combine(Path.GetTempPath(), "ggm-grupa.txt");
        File.WriteAllText(doc, "dla grupy");
        Drop(chat, doc);
        var att = Attach.Parse(Opened(pa.Wait("msg", e => J.Num(e, "group") == gid)))!;
        byte[] blob = pa.Call("file_get", ("fid", att.Fid), ("off", 0), ("len", att.Size)).GetProperty("data").GetBytesFromBase64();
        Assert.Equal("dla grupy", Encoding.UTF8.GetString(E2E.OpenFile(E2E.KeyFromToken(att.Key)!, blob)));

        // The group "Obca" is created by a with the app's account as a member, so the app is not
        // its owner.
        long other = J.Num(pa.Call("group_create", ("name", "Obca"), ("members", new[] { me })), "group");
        Select(app, -other);
        Ui.Click(app.Main, "Dodaj osobę do grupy…");
        Ui.Answer("Tylko właściciel grupy może dodawać osoby.");
        Ui.Click(app.Main, "Opuść grupę");
        Ui.Answer("Opuścić grupę „Obca”?", DialogResult.Yes);
        var list = Ui.Field<ListBox>(app.Main, "_list");
        // The row goes away once the leave is done. The server then lists only a as a member of
        // "Obca".
        Ui.Until(() => !Ui.Get(list, () => list.Items.Contains(-other)), what: "grupa znika");
        Assert.Equal([a], pa.Call("group_list").GetProperty("groups").EnumerateArray()
            .First(g => J.Num(g, "id") == other).GetProperty("members").EnumerateArray().Select(n => n.GetInt64()));
    }

    [Fact]
    public void KeysShowTheFingerprintOrTheNotes()
    {
        using Server s = new(3);
        long me = s.Users[0], a = s.Users[1], b = s.Users[2];
        Peer.Befriend(s, me, a);
        Peer.Befriend(s, me, b);
        using Peer p = new(s, a);
        // Only the private key is needed here: the fingerprint is built from public keys.
        var (priv, _) = Register(p);
        using App app = new(s, me);
        // Waiting for the app's key also makes sure E2ESession.MyPub is set before the fingerprint
        // is computed.
        AppKey(p, me);
        void Keys(long row, string part, string caption)
        {
            var f = Open(app, row);
            // The button opens a modal box, so it is posted rather than invoked and the test
            // thread answers the box.
            Ui.Post(f, () => Ui.Field<XpButton>(f, "_sec").PerformClick());
            Ui.Answer(part, caption: caption);
        }
        // The expected text pairs the peer's key label with the fingerprint of the app's and the
        // peer's public keys.
        Keys(a, "Telefon: " + E2E.Fingerprint(E2ESession.MyPub!, E2E.PublicKey(priv)), "Szyfrowanie end-to-end");
        // b never registered a key.
        Keys(b, "Ten rozmówca nie ma jeszcze kluczy szyfrowania", "Szyfrowanie end-to-end");
        long gid = J.Num(p.Call("group_create", ("name", "Dwoje"), ("members", new[] { me })), "group");
        // A group row gets a different note, under the default caption.
        Keys(-gid, "Numer bezpieczeństwa dotyczy rozmowy jeden na jeden.", "Gawędka");
    }
}
