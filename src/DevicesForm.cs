/*
 * Manages the phones paired with the account through server commands over Conn. "device_list"
 * fills the list, "pair_start" begins pairing and opens PairForm with the returned number, code,
 * fingerprint and expiry, and "device_del" removes the selected phone. Every action reloads the
 * list when it finishes. _ids runs parallel to the list rows, so a selected index maps to a device
 * id. CodeForm shows a pairing code once in a read-only box.
 */
using System.Drawing;
using System.Text.Json;

namespace GGMessenger;

/// <summary>Zarządzanie telefonami retro sparowanymi z kontem: lista, parowanie (kod jednorazowy + numer konta), usunięcie.</summary>
public class DevicesForm : XpForm
{
    private readonly Conn _conn;
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
    /// <summary>
    /// Device ids in the same order as the list rows; the "no phones" placeholder row has no entry
    /// here.
    /// </summary>
    private readonly List<long> _ids = new();

    public DevicesForm(Conn conn)
    {
        _conn = conn;
        Resizable = false;
        Text = "Telefony retro";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        int u = U;
        SetBodySize(u * 30, u * 22);

        var info = new Label
        {
            Dock = DockStyle.Top, AutoSize = false,
            Height = u * 4, Padding = new Padding(u, u / 2, u, 0),
            Text = "Telefon (np. Sony Ericsson W595) paruje się jednorazowym kodem 6-cyfrowym; potem łączy się już bez hasła. "
                 + "Zgubiony telefon odłączysz, usuwając go z listy.",
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = u * 3, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(u / 2, u / 3, u / 2, 0),
        };
        var close = new XpButton { Text = "Zamknij", Size = new Size(u * 7, u * 2 + u / 2), DialogResult = DialogResult.Cancel };
        var rem = new XpButton { Text = "Usuń", Size = new Size(u * 6, u * 2 + u / 2) };
        var add = new XpButton { Text = "Dodaj telefon…", Size = new Size(u * 9, u * 2 + u / 2) };
        buttons.Controls.Add(close); buttons.Controls.Add(rem); buttons.Controls.Add(add);
        CancelButton = close;

        var area = new Panel { Dock = DockStyle.Fill, Padding = new Padding(u, 0, u, 0), BackColor = Xp.Body };
        var listFrame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Xp.TextBorder };
        listFrame.Controls.Add(_list);
        area.Controls.Add(listFrame);

        Body.Controls.Add(area);
        Body.Controls.Add(buttons);
        Body.Controls.Add(info);

        add.Click += async (_, _) => await PairDevice();
        rem.Click += async (_, _) => await RemoveDevice();
        // Loading waits for Shown, so the dialog appears before the server replies.
        Shown += async (_, _) => await LoadDevices();
    }

    private async Task LoadDevices()
    {
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "device_list" });
            // Both lists are cleared before the reply is checked, so an error leaves the list
            // empty.
            _list.Items.Clear();
            _ids.Clear();
            if (!J.Ok(r))
            {
                MessageBox.Show(this, J.Str(r, "err"), "Gawędka");
                return;
            }
            if (r.TryGetProperty("devices", out var arr))
                foreach (var d in arr.EnumerateArray())
                {
                    _ids.Add(J.Num(d, "id"));
                    // "created" is read as Unix seconds and shown as a local date.
                    var added = DateTimeOffset.FromUnixTimeSeconds(J.Num(d, "created")).LocalDateTime;
                    _list.Items.Add($"  {J.Num(d, "id")}.  {J.Str(d, "label")}   (dodany {added:yyyy-MM-dd})");
                }
            // The placeholder row sits at index 0 with _ids empty, so RemoveDevice's range check
            // rejects it.
            if (_list.Items.Count == 0) _list.Items.Add("  (brak sparowanych telefonów)");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    private async Task PairDevice()
    {
        string? label = Prompt.Ask(this, "Nowy telefon", "Nazwa telefonu (np. W595):", "", 24);
        // Cancel or a blank name ends here; the name is trimmed before it is sent.
        if (string.IsNullOrWhiteSpace(label)) return;
        try
        {
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "pair_start", ["label"] = label.Trim() });
            if (!J.Ok(r))
            {
                MessageBox.Show(this, J.Str(r, "err"), "Gawędka");
                return;
            }
            // PairForm gets the server's pairing data and the current device count. The list is
            // reloaded after it closes, whatever the outcome.
            using (var dlg = new PairForm(_conn, label.Trim(), J.Num(r, "num"), J.Str(r, "code"),
                       J.Str(r, "fingerprint"), J.Num(r, "expires"), _ids.Count))
                dlg.ShowDialog(this);
            await LoadDevices();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }

    private async Task RemoveDevice()
    {
        int i = _list.SelectedIndex;
        // Rejects no selection and the placeholder row.
        if (i < 0 || i >= _ids.Count) return;
        if (MessageBox.Show(this,
                "Usunąć ten telefon? Zostanie natychmiast odłączony, a jego kod przestanie działać.",
                "Gawędka", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            // The selected device id is sent under "num".
            var r = await _conn.CallAsync(new Dictionary<string, object?> { ["cmd"] = "device_del", ["num"] = _ids[i] });
            if (!J.Ok(r))
                MessageBox.Show(this, J.Str(r, "err"), "Gawędka");
            // Reloads even after an error, so the list shows what the server now holds.
            await LoadDevices();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gawędka"); }
    }
}

/// <summary>Jednorazowy kod parowania — pokazany raz, do odczytania w telefonie.</summary>
public class CodeForm : XpForm
{
    /// <summary>
    /// Fixed-size dialog showing the code in a read-only bold Consolas box. OK is both the accept
    /// button and the initial focus, so Enter closes it.
    /// </summary>
    public CodeForm(string label, string code)
    {
        Resizable = false;
        Text = "Kod parowania";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        int u = U;
        SetBodySize(u * 30, u * 14);

        var info = new Label
        {
            Location = new Point(u, u), Size = new Size(u * 28, u * 3),
            AutoSize = false,
            Text = "Kod dla telefonu „" + label + "”. Wpisz go w telefonie razem ze swoim numerem. "
                 + "Po zamknięciu tego okna kodu nie da się odczytać ponownie.",
        };
        var box = new XpTextBox(false) { Location = new Point(u, u * 5), Width = u * 28 };
        box.Inner.ReadOnly = true;
        box.InnerFont = new Font("Consolas", 14f, FontStyle.Bold);
        box.Text = code;
        // The box height follows the larger font's preferred height plus 8 px, and the warning
        // label is placed below it using that height.
        box.Height = box.Inner.PreferredHeight + 8;
        var warn = new Label
        {
            Location = new Point(u, u * 5 + box.Height + u / 2), Size = new Size(u * 28, u * 2),
            AutoSize = false, ForeColor = Color.DarkRed,
            Text = "Nie pokazuj go nikomu: kto go zna, może się podłączyć jako Ty.",
        };
        var ok = new XpButton { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(u * 8, u * 2 + u / 2), Location = new Point(u * 21, u * 11 + u / 2) };

        Body.Controls.AddRange(new Control[] { info, box, warn, ok });
        AcceptButton = ok;
        // Focus goes to OK instead of the code box, so the code is not selected on open.
        Shown += (_, _) => ok.Focus();
    }
}
