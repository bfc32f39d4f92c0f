// Jobs 3, 4, 5, 6 and 11: the contact list, adding and removing contacts, own status and
// description, own avatar, and privacy (hide, block, the blocked list).
using System.Drawing.Imaging;
using System.Reflection;

namespace GGMessenger.Tests;

/// <summary>
/// This class shares the "app" collection with ChatJobTests, so the two never run in parallel.
/// </summary>
[Collection("app")]
public class ContactJobTests
{
    static ListBox List(MainForm m) => Ui.Field<ListBox>(m, "_list");
    static List<long> Rows(MainForm m) => Ui.Get(m, () => List(m).Items.Cast<long>().ToList());
    /// <summary>
    /// The "what" text is built once, before waiting, so the rows it lists are those at the call,
    /// not at the timeout.
    /// </summary>
    static void Rows(MainForm m, params long[] want) =>
        Ui.Until(() => Rows(m).SequenceEqual(want), what: "wiersze " + string.Join(",", want) + " są " + string.Join(",", Rows(m)));
    static void Select(MainForm m, long n) => Ui.Do(m, () => List(m).SelectedItem = n);
    /// <summary>
    /// Presence events for other numbers or statuses are dropped while waiting.
    /// </summary>
    static void Sees(Peer p, long num, string status) => p.Wait("presence", e => J.Num(e, "num") == num && J.Str(e, "status") == status);
    static string Bar(MainForm m, string field) => Ui.Get(m, () =>
    {
        object bar = Ui.Field<object>(m, "_statusBar");
        // The status bar object is private, but Status and Desc are read by name as public fields
        // of it.
        return (string)bar.GetType().GetField(field)!.GetValue(bar)!;
    });

    /// <summary>
    /// Png gives a solid red picture of the given size, encoded as PNG.
    /// </summary>
    static byte[] Png(int w, int h)
    {
        using Bitmap b = new(w, h);
        using (var g = Graphics.FromImage(b)) g.Clear(Color.Red);
        using MemoryStream ms = new();
        b.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    [Fact]
    public void ListSortsByStatusAndNameWithBannerLastSeenAndAvatar()
    {
        using Server s = new(5);
        long[] u = s.Users;
        // u[0] is the program's account and gets all four others as contacts. u[2] never logs in.
        for (int i = 1; i < 5; i++) Peer.Befriend(s, u[0], u[i]);
        using Peer away = new(s, u[1]), busy = new(s, u[3]), free = new(s, u[4]);
        away.Call("status", ("status", "away"), ("desc", "obiad"));
        busy.Call("status", ("status", "busy"), ("desc", ""));
        using App app = new(s, u[0]);
        var m = app.Main;
        // Available first, then busy, then away, then offline: u4 is only logged in, u3 is busy,
        // u1 is away and u2 is offline.
        Rows(m, u[4], u[3], u[1], u[2]);
        // Three of the four contacts are connected: u1, u3 and u4.
        Assert.Equal($"Numer {u[0]}  ·  3/4 dostępnych", Ui.Get(m, () => Ui.Field<XpBanner>(m, "_banner").Sub));
        // _last holds a last-seen value for the offline u2. Avatars.LastText turns it into text
        // starting with "ostatnio ".
        Assert.StartsWith("ostatnio ", Avatars.LastText(Ui.Get(m, () => Ui.Field<Dictionary<long, long>>(m, "_last")[u[2]])));
        away.Call("status", ("status", "available"), ("desc", ""));
        // u1 and u4 are both available now, so their names decide, and u1 comes first.
        Rows(m, u[1], u[4], u[3], u[2]);
        busy.Dispose();
        // Disposing the busy peer's connection takes u3 offline. It sorts after u2 among the
        // offline contacts.
        Rows(m, u[1], u[4], u[2], u[3]);
        Assert.EndsWith("2/4 dostępnych", Ui.Get(m, () => Ui.Field<XpBanner>(m, "_banner").Sub));
        Assert.Null(Ui.Get(m, () => Avatars.Get(u[4])));
        free.Call("avatar_set", ("data", Png(64, 64)));
        // Avatars.Get stays null until the avatar_set event reaches the program, so it is polled.
        Ui.Until(() => Ui.Get(m, () => Avatars.Get(u[4]) != null), what: "awatar kontaktu");
    }

    [Fact]
    public void AddByNumberRequestDialogRemoveRename()
    {
        using Server s = new(3);
        long me = s.Users[0], a = s.Users[1], b = s.Users[2];
        using Peer pa = new(s, a), pb = new(s, b);
        using App app = new(s, me);
        var m = app.Main;
        Ui.Click(m, "Dodaj numer…");
        Ui.Prompt("Dodaj kontakt", "abc");
        // Text that is not a number is refused with a message box, and no request is sent.
        Ui.Answer("Numer musi być liczbą.");
        Ui.Click(m, "Dodaj numer…");
        Ui.Prompt("Dodaj kontakt", a.ToString());
        pa.Wait("auth_request", e => J.Num(e, "from") == me);
        pa.Call("auth_accept", ("num", me));
        // The row appears only after a accepts on the server.
        Rows(m, a);

        pb.Call("contact_add", ("num", me));
        // b's request opens a Yes/No/Cancel box in the program; Yes accepts and adds b.
        Ui.Answer("chce dodać Cię do kontaktów", DialogResult.Yes);
        Rows(m, a, b);
        pb.Call("contact_add", ("num", me));
        Ui.Answer("chce dodać", DialogResult.No);
        // _authBusy is cleared once the refusal is handled, so the next request is not sent while
        // a box is still up.
        Ui.Until(() => !Ui.Get(m, () => Ui.Field<bool>(m, "_authBusy")), what: "odrzucenie");
        // Rejected, so the server no longer holds it and a new request asks again.
        pb.Call("contact_add", ("num", me));
        Ui.Answer("chce dodać", DialogResult.Cancel);
        using Peer mine = new(s, me);
        // A new login of the same account is sent the request that is still pending.
        mine.Wait("auth_request", e => J.Num(e, "from") == b);   // "Anuluj" leaves it for later

        var names = Ui.Field<Settings>(m, "_settings");
        Select(m, a);
        Ui.Click(m, "Zmień nazwę…");
        Ui.Prompt("Nazwa kontaktu", "Ala");
        // The renamed a now sorts after b, whose name is still its number: digits come before
        // letters.
        Rows(m, b, a);
        Assert.Equal("Ala", names.NameOf(a));
        Ui.Click(m, "Zmień nazwę…");
        // A blank name clears the custom one: NameOf gives the number again, and the order returns
        // to a, b.
        Ui.Prompt("Nazwa kontaktu", " ");
        Rows(m, a, b);
        Assert.Equal(a.ToString(), names.NameOf(a));

        Select(m, b);
        Ui.Click(m, "Usuń z listy");
        Ui.Answer("Usunąć " + b, DialogResult.Yes);
        Rows(m, a);
        // The removal reaches the server: the account's contact list no longer holds b.
        Assert.DoesNotContain(mine.Call("contacts").GetProperty("contacts").EnumerateArray(), c => J.Num(c, "num") == b);
    }

    [Fact]
    public void OwnStatusFromMenuAndStatusBarWithDescription()
    {
        using Server s = new(2);
        long me = s.Users[0];
        Peer.Befriend(s, me, s.Users[1]);
        using Peer p = new(s, s.Users[1]);
        using App app = new(s, me);
        var m = app.Main;
        Ui.Click(m, "Zaraz wracam");
        Sees(p, me, "away");
        // The status bar keeps the status code as the server uses it.
        Assert.Equal("away", Bar(m, "Status"));

        Popup(m, "Zajęty");
        Sees(p, me, "busy");
        Popup(m, "Zmień opis…");
        var f = Ui.WaitTitle("Opis statusu");
        // The description field takes at most 70 characters.
        Assert.Equal(70, Ui.Get(f, () => Ui.All<XpTextBox>(f).First().Inner.MaxLength));
        Ui.Prompt("Opis statusu", " na spacerze ");
        // The program trims the spaces and keeps busy in the same presence update.
        var e = p.Wait("presence", e => J.Num(e, "num") == me && J.Str(e, "desc") == "na spacerze");
        Assert.Equal("busy", J.Str(e, "status"));
        Assert.Equal("na spacerze", Bar(m, "Desc"));
        Assert.Equal("busy", Bar(m, "Status"));
    }

    /// <summary>Clicks the status bar and an item of the popup it opens (Mono lists every tool strip).</summary>
    static void Popup(MainForm m, string item)
    {
        var bar = Ui.Field<Control>(m, "_statusBar");
        // OnClick is protected, so it is called by reflection, as a user's click on the status bar
        // would call it.
        Ui.Do(m, () => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(bar, [EventArgs.Empty]));
        var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        // The last visible context menu is the popup just opened. The item's click is posted so a
        // dialog it opens does not block the test.
        Ui.Post(m, () => strips.Select(w => w.Target).OfType<ContextMenuStrip>().Last(c => c.Visible)
            .Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick());
    }

    [Fact]
    public void OwnAvatarBecomesA64PngContactsSeeThenItIsRemoved()
    {
        using Server s = new(2);
        long me = s.Users[0];
        Peer.Befriend(s, me, s.Users[1]);
        using Peer p = new(s, s.Users[1]);
        using App app = new(s, me);
        string pic = Path.Combine(Path.GetTempPath(), "ggm-avatar-" + me + ".png");
        // A 300 by 200 picture named after the account, so the program must scale and crop it to a
        // square.
        File.WriteAllBytes(pic, Png(300, 200));
        // Mono's file dialog hangs when the last folder it remembers is gone (a removed checkout).
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "mwf_config"));
        Ui.Click(app.Main, "Mój awatar…");
        var d = Ui.WaitTitle("Wybierz zdjęcie na awatar");   // Mono's file dialog is a form
        Ui.Do(d, () =>
        {
            // The editable combo box is the file name field; DropDownList ones are skipped.
            Ui.All<ComboBox>(d).First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = pic;
            Ui.All<Button>(d).First(b => b.Text == "Open").PerformClick();
        });
        Ui.Answer("Awatar ustawiony.");
        File.Delete(pic);
        // av is above zero while an avatar is set and zero once it is removed.
        p.Wait("avatar", e => J.Num(e, "num") == me && J.Num(e, "av") > 0);
        byte[] png = Convert.FromBase64String(J.Str(p.Call("avatar_get", ("num", me)), "data"));
        using (var img = Image.FromStream(new MemoryStream(png)))
        {
            Assert.Equal(ImageFormat.Png.Guid, img.RawFormat.Guid);
            // The server holds a 64 by 64 PNG, whatever the source size.
            Assert.Equal(new Size(64, 64), img.Size);
        }
        Ui.Click(app.Main, "Usuń mój awatar");
        p.Wait("avatar", e => J.Num(e, "num") == me && J.Num(e, "av") == 0);
        // After removal, avatar_get no longer succeeds.
        Assert.False(J.Ok(p.Call("avatar_get", ("num", me))));
    }

    [Fact]
    public void HideShowBlockAndUnblockFromTheBlockedList()
    {
        using Server s = new(3);
        long me = s.Users[0], a = s.Users[1], b = s.Users[2];
        Peer.Befriend(s, me, a);
        // My account's second connection gets every message that reaches me; logged in before the
        // contact, so the contact's presence events start with what the program does.
        using Peer mine = new(s, me), p = new(s, a);
        using App app = new(s, me);
        var m = app.Main;
        Rows(m, a);
        Select(m, a);
        Ui.Click(m, "Ukryj mój status przed nim");
        // Hiding my status from one contact shows me offline to that contact alone; showing it
        // again restores "available".
        Sees(p, me, "offline");
        Ui.Click(m, "Pokaż mu mój status");
        Sees(p, me, "available");
        Ui.Click(m, "Zablokuj");
        Ui.Answer("Zablokować " + a, DialogResult.Yes);
        Sees(p, me, "offline");
        // a is blocked here, so this message must not reach the account.
        p.Call("msg", ("to", me), ("body", "nie"), ("cid", 1));
        // b is blocked through the second connection, on the server only. The list below must
        // still show b.
        mine.Call("block", ("num", b));

        Ui.Click(m, "Zablokowani…");
        var f = Ui.WaitTitle("Zablokowani");
        var lb = Ui.Get(f, () => Ui.All<ListBox>(f).First());
        // The list shows numbers as strings, in the order they were blocked.
        Assert.Equal([a.ToString(), b.ToString()], Ui.Get(f, () => lb.Items.Cast<string>().ToList()));
        // the user moves to the next row while the first one is being unblocked
        Ui.Do(f, () => { lb.SelectedIndex = 0; Ui.All<Button>(f).First(x => x.Text == "Odblokuj").PerformClick(); lb.SelectedIndex = 1; });
        Sees(p, me, "available");
        Ui.Until(() => Ui.Get(f, () => lb.Items.Count) == 1, what: "jeden zablokowany");
        // The row that goes is a, the one selected at the click, not the one selected after it.
        Assert.Equal([b.ToString()], Ui.Get(f, () => lb.Items.Cast<string>().ToList()));
        Ui.Do(f, () => Ui.All<Button>(f).First(x => x.Text == "Zamknij").PerformClick());
        p.Call("msg", ("to", me), ("body", "tak"), ("cid", 2));
        // Wait drops other events; the first message event the account gets is "tak".
        Assert.Equal("tak", J.Str(mine.Wait("msg"), "body"));   // "nie" never came
        // The incoming message opens a chat window in the program.
        Ui.Wait<ChatForm>();
    }
}
