/*
 * Drives the real login and main windows against a local test server. One test types a wrong
 * password into the login form's first two text boxes and waits for the server's error label. It
 * then logs in through App.LogIn and waits for the befriended user in the contact list. The other
 * test covers logout and a dropped connection.
 */
using System.Text.Json;

namespace GGMessenger.Tests;

[Collection("app")]
public class LoginTests
{
    [Fact]
    public void WrongPasswordShowsServerErrorThenRightOneOpensTheListFromContacts()
    {
        using Server s = new(2);
        Peer.Befriend(s, s.Users[0], s.Users[1]);
        using App app = new(s, s.Users[0], login: false);
        var login = Ui.Wait<LoginForm>();
        Ui.Do(login, () =>
        {
            var boxes = Ui.All<XpTextBox>(login).ToList();
            boxes[0].Text = s.Users[0].ToString();
            boxes[1].Text = "złe";
            Ui.All<XpButton>(login).First(b => b.Text == "Zaloguj").PerformClick();
        });
        Ui.Until(() => Ui.Get(login, () => Ui.All<Label>(login).Any(l => l.Text == "Zły numer lub hasło.")), what: string.Join("|", Ui.Get(login, () => Ui.All<Control>(login).Select(l => l.Text).ToList())));
        var main = app.LogIn(s.Users[0], Server.Password(s.Users[0]));
        var list = Ui.Get(main, () => Ui.All<ListBox>(main).First());
        Ui.Until(() => Ui.Get(main, () => list.Items.Contains(s.Users[1])), what: "kontakt na liście");
    }
}

[Collection("app")]
public class LogoutTests
{
    [Fact]
    public void LogoutAndALostConnectionBothShowTheLoginAgain()
    {
        using Server s = new(1);
        using App app = new(s, s.Users[0]);
        var first = app.Main;
        Ui.Click(first, "Wyloguj");
        app.LogIn(s.Users[0], Server.Password(s.Users[0]));
        // A fresh login builds a new main window rather than reusing the one that logout closed.
        Assert.NotSame(first, app.Main);
        s.Stop();
        Ui.Answer("Połączenie z serwerem zostało zerwane.");
        Ui.Wait<LoginForm>();
        // Losing the server returns to the login window, but the program keeps running.
        Assert.False(app.Ended);
    }
}
