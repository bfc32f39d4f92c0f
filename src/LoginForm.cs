/*
 * The login dialog: number and password. It connects to the server named in the settings (or in
 * the GGM_SERVER environment variable), sends "login" and, when the server accepts, hands the open
 * connection, the number and the status of the reply to Program. A refusal or a connection error
 * is shown in the dialog itself.
 */
using System.Text.Json;

namespace GGMessenger;

/// <summary>
/// A modal dialog whose caller reads Conn, Num, Status and Desc after it returns OK. LogIn runs on
/// each OK press: it connects, sends the login call and fills those properties only when the reply
/// is accepted. On any other outcome, the connection it opened is disposed and the reason is
/// written into _err.
/// </summary>
public class LoginForm : XpForm
{
    readonly Settings _settings;
    readonly XpTextBox _num = new();
    readonly XpTextBox _pass = new() { Password = true, MaxLength = 64 };
    readonly Label _err = new() { AutoSize = false, ForeColor = Color.DarkRed };
    readonly XpButton _ok = new() { Text = "Zaloguj" };

    /// <summary>
    /// Stays null until a login succeeds; after that, this form never disposes the connection.
    /// </summary>
    public Conn? Conn { get; private set; }
    public long Num { get; private set; }
    /// <summary>
    /// Overwritten on success from the reply, so a reply without "status" leaves "" rather than
    /// "available".
    /// </summary>
    public string Status { get; private set; } = "available";
    public string Desc { get; private set; } = "";

    public LoginForm(Settings settings)
    {
        _settings = settings;
        Resizable = false;
        Text = "Gawędka — logowanie";
        StartPosition = FormStartPosition.CenterScreen;
        int u = U;
        SetBodySize(u * 24, u * 16);
        _num.MaxLength = 12;
        if (settings.LastNum > 0) _num.Text = settings.LastNum.ToString();
        var lNum = new Label { Text = "Numer:", Location = new Point(u, u * 2), AutoSize = true };
        _num.Location = new Point(u * 7, u * 2 - u / 3); _num.Width = u * 16;
        var lPass = new Label { Text = "Hasło:", Location = new Point(u, u * 5), AutoSize = true };
        _pass.Location = new Point(u * 7, u * 5 - u / 3); _pass.Width = u * 16;
        _err.Location = new Point(u, u * 8); _err.Size = new Size(u * 22, u * 4);
        _ok.Location = new Point(u * 8, u * 12 + u / 2); _ok.Size = new Size(u * 7, u * 2 + u / 2);
        var cancel = new XpButton { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(u * 16, u * 12 + u / 2), Size = new Size(u * 7, u * 2 + u / 2) };
        Body.Controls.AddRange([lNum, _num, lPass, _pass, _err, _ok, cancel]);
        AcceptButton = _ok;
        CancelButton = cancel;
        _ok.Click += async (_, _) => await LogIn();
        // When LastNum filled the number, focus starts in the password box.
        Shown += (_, _) => (_num.Text == "" ? _num : _pass).Inner.Focus();
    }

    async Task LogIn()
    {
        // Trimmed before parsing, so " 123 " gives 123, while "12a" stops here without connecting.
        if (!long.TryParse(_num.Text.Trim(), out long num)) { _err.Text = "Numer musi być liczbą."; return; }
        // Keeps a second press from starting another connection during the awaits; finally turns
        // it back on after every outcome.
        _ok.Enabled = false;
        _err.Text = "Łączenie…";
        Conn? c = null;
        try
        {
            // The variable wins only when it is non-empty; an empty value falls back to the saved
            // server.
            string server = Environment.GetEnvironmentVariable("GGM_SERVER") is { Length: > 0 } s ? s : _settings.Server;
            c = await Conn.ConnectAsync(server);
            JsonElement r = await c.CallAsync(new() { ["cmd"] = "login", ["num"] = num, ["password"] = _pass.Text });
            if (!J.Ok(r)) { _err.Text = J.Str(r, "err"); c.Dispose(); return; }
            Conn = c; Num = num; Status = J.Str(r, "status"); Desc = J.Str(r, "desc");
            _settings.LastNum = num;
            _settings.Save();
            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            // c is still null when ConnectAsync itself threw, so only a connection that was opened
            // gets disposed.
            c?.Dispose();
            _err.Text = "Nie można się połączyć: " + ex.Message;
        }
        finally { _ok.Enabled = true; }
    }
}
