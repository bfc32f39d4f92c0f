/*
 * Shows a modal dialog with a one-time pairing code and the server fingerprint, then watches for a
 * new device. A one-second timer refreshes the countdown on every tick and, on every second tick,
 * asks the connection for the device list. When that list has more entries than the count given to
 * the constructor, the dialog closes with OK. When the code expires the timer stops and only
 * Cancel is left. Closing the form disposes the timer.
 */
namespace GGMessenger;

using System.Text.Json;

// Parowanie telefonu z komputerem - w stylu modala XP: okno pokazuje
// kod i odcisk serwera, a potem czeka, aż na liście urządzeń pojawi
// się nowy telefon.
public class PairForm : XpForm
{
    readonly Conn _conn;
    /// <summary>
    /// Device count before pairing; any list longer than this counts as success, whichever device
    /// was added.
    /// </summary>
    readonly int _known;
    /// <summary>
    /// Absolute expiry built from Unix seconds and always compared against UtcNow, so local time
    /// zones do not shift it.
    /// </summary>
    readonly DateTimeOffset _expires;
    readonly Label _status = new() { AutoSize = false };
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Tick counter; only even counts lead to a poll.
    /// </summary>
    int _ticks;
    /// <summary>
    /// Guards against overlapping polls, because the timer keeps firing while an earlier CallAsync
    /// is still awaited.
    /// </summary>
    bool _checking;

    public PairForm(Conn conn, string label, long num, string code,
        string fingerprint, long expiresUnix, int knownDevices)
    {
        _conn = conn;
        _known = knownDevices;
        _expires = DateTimeOffset.FromUnixTimeSeconds(expiresUnix);
        Resizable = false;
        Text = "Parowanie telefonu";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        var u = U;
        SetBodySize(u * 32, u * 21);

        var info = new Label
        {
            Location = new(u, u), Size = new(u * 30, u * 3), AutoSize = false,
            Text = $"Na telefonie „{label}” wpisz sam kod i wybierz Połącz. Kod działa " +
                   "5 minut i tylko raz."
        };
        var codeLabel = new Label
        {
            Text = "Kod:",
            Location = new(u, u * 5),
            AutoSize = true
        };
        // A six-character code is split for reading, e.g. "123456" is shown as "123 456"; other
        // lengths are shown unchanged.
        var codeBox = BigBox(code.Length == 6 ? code.Insert(3, " ") : code, new(u * 5, u * 4 + u / 2), u * 12, 24f);
        var fpLabel = new Label
        {
            Location = new(u, u * 9), Size = new(u * 30, u * 2), AutoSize = false,
            Text = "Odcisk serwera. Telefon go pokaże i poprosi o porównanie; " +
                   "jeśli się różni, nie potwierdzaj:"
        };
        var fpBox = BigBox(fingerprint, new(u, u * 11), u * 30, 13f);
        _status.Location = new(u, u * 14 + u / 2);
        _status.Size = new(u * 30, u * 2);
        var cancel = new XpButton
        {
            Text = "Anuluj",
            DialogResult = DialogResult.Cancel,
            Size = new(u * 8, u * 2 + u / 2),
            Location = new(u * 23, u * 17 + u / 2)
        };
        Body.Controls.AddRange([info, codeLabel, codeBox, fpLabel, fpBox, _status, cancel]);
        // Esc closes the dialog with Cancel, as the button does.
        CancelButton = cancel;

        // Tick runs on the UI thread, and its awaits let later ticks start before it finishes,
        // which is why _checking exists.
        _timer.Tick += async (_, _) => await Tick();
        // Filling the status before the first tick keeps the label from being blank for the first
        // second.
        Shown += (_, _) => { UpdateStatus(); _timer.Start(); cancel.Focus(); };
        FormClosed += (_, _) => _timer.Dispose();
    }

    // Pola tylko do czytania: kod i odcisk są do przepisania ręcznie,
    // więc muszą dać się łatwo czytać, zaznaczyć i skopiować.
    static XpTextBox BigBox(string text, Point at, int width, float size)
    {
        var b = new XpTextBox(multiline: false) { Location = at, Width = width };
        b.Inner.ReadOnly = true;
        b.InnerFont = new("Consolas", size, FontStyle.Bold);
        b.Text = text;
        // Height follows the chosen font, so the 24pt code box and the 13pt fingerprint box each
        // fit their text.
        b.Height = b.Inner.PreferredHeight + 8;
        return b;
    }

    void UpdateStatus()
    {
        var left = _expires - DateTimeOffset.UtcNow;
        if (left > TimeSpan.Zero)
        {
            _status.ForeColor = Color.DimGray;
            // Minutes come from the truncated total and seconds from the component, e.g. 4 min 5.7
            // s left shows "4:05".
            _status.Text = $"Czekam na telefon… kod wygaśnie za {(int)left.TotalMinutes}:{left.Seconds:00}";
        }
        else
        {
            _status.ForeColor = Color.DimGray;
            _status.Text = "Kod wygasł. Zamknij to okno i utwórz nowy.";
        }
    }

    async Task Tick()
    {
        UpdateStatus();
        // After expiry the timer stops, so no further polls happen and the status stays on the
        // expired message.
        if (_expires < DateTimeOffset.UtcNow)
        {
            _timer.Stop();
            return;
        }
        // The counter is incremented before the test, so ticks 1, 3, … are skipped and 2, 4, …
        // poll, about every 2 s; a tick that meets a running poll is skipped but still counted.
        if (++_ticks % 2 != 0 || _checking)
            return;
        _checking = true;
        try
        {
            // Telefon sprawdzamy odpytaniem listy urządzeń co drugi takt.
            var r = await _conn.CallAsync(
                new Dictionary<string, object?> { ["cmd"] = "device_list" });
            // A failed reply or a missing "devices" field is treated like "not yet" and waits for
            // the next poll.
            if (J.Ok(r) && r.TryGetProperty("devices", out var devs)
                && devs.GetArrayLength() > _known)
            {
                _timer.Stop();
                Sounds.Online();
                MessageBox.Show(this,
                    "Telefon sparowany. Możesz się teraz na nim połączyć.",
                    "Gawędka", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting DialogResult closes the modal form, which in turn disposes the timer.
                DialogResult = DialogResult.OK;
            }
        }
        catch
        {
            // Serwer mógł się właśnie zrestartować; spróbujemy przy kolejnym sprawdzeniu.
        }
        finally
        {
            // Reset in finally so that a thrown call does not block all later polls.
            _checking = false;
        }
    }
}
