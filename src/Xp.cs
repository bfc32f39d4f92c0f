/*
 * Draws custom controls with hand-painted borders, gradients and hover states. XpTextBox wraps a
 * borderless TextBox in a white panel, which sits inside an outer panel that supplies the border.
 * It recomputes its height and top padding whenever its font, size or parent changes. ToolBtn and
 * XpBanner paint everything in OnPaint, laying out icons and text from the font height or control
 * height, and call Invalidate on every state change. XpColorTable feeds fixed colours to the
 * ToolStrip professional renderer.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GGMessenger;

/// <summary>
/// Three nested layers: this panel's back colour shows through its 1-pixel padding as the border,
/// _mid supplies the white inner margin, and Inner fills _mid.
/// </summary>
public class XpTextBox : Panel
{
    private readonly bool _multi;
    private readonly Panel _mid;
    /// <summary>
    /// Set once InnerFont is assigned. From then on the inner font no longer follows this control's
    /// Font, and FixHeight measures the inner font instead.
    /// </summary>
    private bool _customFont;
    public TextBox Inner { get; }
    public XpTextBox(bool multiline = false)
    {
        _multi = multiline;
        BackColor = Xp.TextBorder;
        Padding = new Padding(1);
        _mid = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(4, multiline ? 3 : 0, 4, multiline ? 3 : 0)
        };
        Inner = new TextBox { BorderStyle = BorderStyle.None, BackColor = Color.White,
                              Multiline = multiline, Dock = DockStyle.Fill };
        if (multiline)
            Inner.ScrollBars = ScrollBars.Vertical;
        _mid.Controls.Add(Inner);
        Controls.Add(_mid);
        // Clicks on the padding around the text box land on the panels, so both forward focus to
        // the text box.
        _mid.Click += (_, _) => Inner.Focus();
        Click += (_, _) => Inner.Focus();
    }
    /// <summary>
    /// The flag is set first so a later OnFontChanged will not replace this font. Only the padding
    /// is recomputed here, not the height.
    /// </summary>
    public Font InnerFont { set { _customFont = true; Inner.Font = value; UpdatePadding(); } }
    /// <summary>Pionowe centrowanie jednowierszowego inputa przez wewnętrzny padding
    /// (żeby TextBox mieścił się w wysokości i był wyśrodkowany – jak w WinForms).</summary>
    private void UpdatePadding()
    {
        if (_multi) return;
        int ph = Inner.PreferredHeight;
        // The 2 removes the 1-pixel border on each side. For example, Height 24 and preferred
        // height 16 give a top padding of (24-2-16)/2 = 3. If the control is too short, the
        // negative result is clamped to 0.
        _mid.Padding = new Padding(4, Math.Max(0, (Height - 2 - ph) / 2), 4, 0);
    }
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdatePadding();
    }
    /// <summary>
    /// A null value is stored as an empty string.
    /// </summary>
    public override string Text { get => Inner.Text; set => Inner.Text = value ?? ""; }
    public bool Password { set => Inner.UseSystemPasswordChar = value; }
    public int MaxLength { set => Inner.MaxLength = value; }
    public string Placeholder { set => Inner.PlaceholderText = value; }
    /// <summary>Jednowierszowy input: wymuś wysokość wg czcionki (jak w WinForms),
    /// żeby tekst był dopasowany wysokością do etykiety i nie był obcięty.</summary>
    private void FixHeight()
    {
        if (_multi) return;
        // Measures a sample with an ascender and a descender, then adds 8 for the border and
        // margins. A 15-pixel line gives a height of 23.
        Height = TextRenderer.MeasureText("Ag", _customFont ? Inner.Font : Font).Height + 8;
        UpdatePadding();
    }
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        if (!_customFont) Inner.Font = Font;
        FixHeight();
    }
    /// <summary>
    /// Re-measured when parented, since the inherited font can change at that point.
    /// </summary>
    protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); FixHeight(); }
}

public class ToolBtn : Control
{
    /// <summary>
    /// Leaving the control clears both flags, so dragging out of the button does not leave it drawn
    /// as pressed.
    /// </summary>
    private bool _hot, _down;
    public Ico Icon { get; set; }
    public ToolBtn(string text, Ico icon)
    {
        Text = text;
        Icon = icon;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // The button never takes keyboard focus.
        SetStyle(ControlStyles.Selectable, false);
        Cursor = Cursors.Hand;
    }
    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clears to the parent's colour so an unhovered button blends in. Without a parent, the
        // body colour is used.
        g.Clear(Parent?.BackColor ?? Xp.Body);
        // One pixel smaller than the control so DrawRectangle's outline stays inside the client
        // area.
        Rectangle r = new(0, 0, Width - 1, Height - 1);
        if (_hot)
        {
            // The pressed colour only shows while the pointer is over the button, because leaving
            // clears _down.
            using var bg = new SolidBrush(_down ? Color.FromArgb(193, 210, 238) : Color.FromArgb(240, 245, 255));
            g.FillRectangle(bg, r);
            using var pen = new Pen(Xp.Selection);
            g.DrawRectangle(pen, r);
        }
        // The icon scales with the font: a 15-pixel font gives a 24-pixel icon at top 5, and the
        // label area starts at 29, below it.
        int iconSize = (int)(Font.Height * 1.6);
        Icons.Draw(g, new Rectangle((Width - iconSize) / 2, Font.Height / 3, iconSize, iconSize), Icon);
        TextRenderer.DrawText(g, Text, Font,
            new Rectangle(0, Font.Height / 3 + iconSize, Width, Height - iconSize - Font.Height / 3),
            Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
    }
}

public class XpBanner : Control
{
    private string _sub = "";
    /// <summary>
    /// Setting the subtitle repaints the banner.
    /// </summary>
    public string Sub { get => _sub; set { _sub = value; Invalidate(); } }
    public XpBanner()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Xp.VGradient(g, ClientRectangle,
            (0f, Color.FromArgb(255, 247, 214)), (1f, Color.FromArgb(255, 226, 150)));
        using (var pen = new Pen(Color.FromArgb(214, 190, 110)))
            g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        // The icon takes 72% of the height and is centred vertically, and its left edge reuses the
        // top margin plus 2. A 50-pixel banner gives a 36-pixel icon at (9, 7), with text starting
        // at x 53.
        int iconSize = (int)(Height * 0.72);
        int iconY = (Height - iconSize) / 2;
        Icons.Draw(g, new Rectangle(iconY + 2, iconY, iconSize, iconSize), Ico.Logo);
        using var title = new Font("Trebuchet MS", 11f, FontStyle.Bold | FontStyle.Italic);
        int tx = iconY + iconSize + 8;
        TextRenderer.DrawText(g, "Gawędka", title, new Point(tx, iconY - 2), Color.FromArgb(0, 51, 153));
        // The subtitle is drawn one title line lower, in the control's own Font, and only when it
        // is non-empty.
        if (_sub != "")
            TextRenderer.DrawText(g, _sub, Font, new Point(tx, iconY - 2 + title.Height), Color.FromArgb(90, 70, 20));
    }
}

public class XpColorTable : ProfessionalColorTable
{
    public XpColorTable() { UseSystemColors = false; }
    public override Color MenuStripGradientBegin => Xp.Body;
    public override Color MenuStripGradientEnd => Xp.Body;
    public override Color ToolStripDropDownBackground => Color.White;
    public override Color ImageMarginGradientBegin => Xp.Body;
    public override Color ImageMarginGradientMiddle => Xp.Body;
    public override Color ImageMarginGradientEnd => Xp.Body;
    /// <summary>
    /// Hovered and pressed menu items use the same flat light blue as a pressed ToolBtn, with no
    /// gradient.
    /// </summary>
    public override Color MenuItemSelected => Color.FromArgb(193, 210, 238);
    public override Color MenuItemSelectedGradientBegin => Color.FromArgb(193, 210, 238);
    public override Color MenuItemSelectedGradientEnd => Color.FromArgb(193, 210, 238);
    public override Color MenuItemPressedGradientBegin => Color.FromArgb(193, 210, 238);
    public override Color MenuItemPressedGradientEnd => Color.FromArgb(193, 210, 238);
    public override Color MenuItemBorder => Xp.Selection;
    public override Color MenuBorder => Xp.ButtonBorder;
}

/// <summary>Windows XP Luna colours and a vertical gradient helper.</summary>
public static class Xp
{
    public static readonly Color Body = Color.FromArgb(236, 233, 216);
    public static readonly Color TextBorder = Color.FromArgb(127, 157, 185);
    public static readonly Color Selection = Color.FromArgb(49, 106, 197);
    public static readonly Color ButtonBorder = Color.FromArgb(0, 60, 116);
    /// <summary>Fills r top to bottom through the stops (position 0..1, colour).</summary>
    public static void VGradient(Graphics g, Rectangle r, params (float, Color)[] stops)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        using var br = new LinearGradientBrush(r, stops[0].Item2, stops[^1].Item2, LinearGradientMode.Vertical);
        br.InterpolationColors = new ColorBlend
        {
            Positions = stops.Select(s => s.Item1).ToArray(),
            Colors = stops.Select(s => s.Item2).ToArray()
        };
        g.FillRectangle(br, r);
    }
}

/// <summary>
/// The base window: a Tahoma font, the layout unit U derived from it (a 15 px font gives 13), and
/// the Body panel every form fills.
/// </summary>
public class XpForm : Form
{
    public int U { get; }
    public Panel Body { get; } = new() { Dock = DockStyle.Fill, BackColor = Xp.Body };
    public XpForm()
    {
        Font = new Font("Tahoma", 9f);
        U = Math.Max(8, Font.Height * 13 / 15);
        BackColor = Xp.Body;
        Controls.Add(Body);
    }
    public void SetBodySize(int w, int h) => ClientSize = new Size(w, h);
    public bool Resizable
    {
        set
        {
            FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = value;
        }
    }
}

/// <summary>A flat button with the dark blue XP border and a light gradient face.</summary>
public class XpButton : Button
{
    private bool _hot;
    public XpButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Xp.ButtonBorder;
        BackColor = Color.White;
        UseVisualStyleBackColor = false;
    }
    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle r = new(0, 0, Width - 1, Height - 1);
        Xp.VGradient(g, ClientRectangle, (0f, Color.White),
            (1f, _hot ? Color.FromArgb(253, 216, 137) : Color.FromArgb(214, 208, 197)));
        using (var pen = new Pen(Enabled ? Xp.ButtonBorder : Color.FromArgb(201, 199, 186)))
            g.DrawRectangle(pen, r);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -3, -3));
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? Color.Black : SystemColors.GrayText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
