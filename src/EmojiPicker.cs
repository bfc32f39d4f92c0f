/*
 * Shows Emoji.All as a borderless, topmost grid of six columns; OnPaint and IndexAt use the same
 * cell arithmetic, so a point maps to the icon drawn there. Moving the mouse tracks a hot index
 * for the highlight and tooltip, and a click raises Picked with the icon's first code and closes
 * the window. Losing focus or pressing Escape also closes it. A timer repaints all the time so
 * animated emoji move, and it is disposed with the tooltip when the window closes.
 */
namespace GGMessenger;

/// <summary>
/// The emoji palette: a borderless grid of all emoji.  Hovering an icon shows its
/// code and name, a click hands the icon's first code to <see cref="Picked"/> and
/// closes the palette.
/// </summary>
sealed class EmojiPicker : Form
{
    public event Action<string> Picked;

    readonly System.Windows.Forms.Timer _anim = new() { Interval = 120 };
    readonly ToolTip _tip = new();
    readonly int _cell;
    int _hot = -1;

    const int Cols = 6;                 // fixed, so a click maps to an icon the same way the picture was laid out

    public EmojiPicker(int u)
    {
        // The cell is 3.5 u: u = 10 gives 35 px.
        _cell = u * 3 + u / 2;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; TopMost = true;
        DoubleBuffered = true;
        BackColor = Color.White;
        // Rounds up: 40 emoji make 7 rows, the last holding four.
        var rows = (Emoji.All.Count + Cols - 1) / Cols;
        // The extra 2 px hold the 1 px border on each side.
        ClientSize = new Size(Cols * _cell + 2, rows * _cell + 2);
        _anim.Tick += (_, _) => Invalidate();
        _anim.Start();
        // The window goes away when the person clicks somewhere else — which is the
        // behaviour anyone expects from a picker tied to a toolbar — and on Escape.
        Deactivate += (_, _) => Close();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    protected override void OnFormClosed(FormClosedEventArgs e) { _anim.Dispose(); _tip.Dispose(); base.OnFormClosed(e); }

    int IndexAt(Point p)
    {
        // Offsets by the 1 px border: with a 35 px cell, (40, 80) gives column 1, row 2, index 13.
        int c = (p.X - 1) / _cell, i = (p.Y - 1) / _cell * Cols + c;
        // Returns -1 on the border, right of the last column, or in the empty cells of the last
        // row; the checks on X and Y matter because division truncates toward zero.
        return p.X >= 1 && p.Y >= 1 && c < Cols && i >= 0 && i < Emoji.All.Count ? i : -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var i = IndexAt(e.Location);
        // Acts only when the hot index changes, so ordinary movement does not repaint or reset the
        // tooltip.
        if (i == _hot) return;
        _hot = i;
        if (i >= 0) _tip.SetToolTip(this, Emoji.All[i].Codes[0] + "   :" + Emoji.All[i].Name + ":");
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        var i = IndexAt(e.Location);
        if (i < 0) return;
        Picked?.Invoke(Emoji.All[i].Codes[0]);
        Close();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; var now = Environment.TickCount64;
        using (var p = new Pen(Xp.TextBorder)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        for (int i = 0; i < Emoji.All.Count; i++)
        {
            // Same layout as IndexAt.
            var cell = new Rectangle(1 + i % Cols * _cell, 1 + i / Cols * _cell, _cell, _cell);
            if (i == _hot) using (var b = new SolidBrush(Color.FromArgb(255, 238, 194))) g.FillRectangle(b, cell);
            // The icon is inset by a sixth of the cell on each side.
            var pad = _cell / 6;
            Emoji.Draw(g, Emoji.All[i], Rectangle.Inflate(cell, -pad, -pad), now);
        }
    }
}
