/*
 * Draws a scrolling conversation in which each message is laid out once per client width into
 * positioned runs of words and emoji, and OnPaint only replays those runs. Add stores a message,
 * and Relayout measures every message into the height list kept parallel to _msgs and sets the
 * scrollable height to their sum. Paint walks the rows, adding up heights to find the visible
 * ones. Picture attachments are fetched asynchronously and shrunk to a preview, and the message's
 * layout is then reset so the card takes the preview's size. Card rectangles gathered during paint
 * drive the hand cursor and clicks.
 */
namespace GGMessenger;

/// <summary>
/// The conversation itself: one row per message with the sender's name, the time,
/// a delivery check and a padlock for secured messages, followed by the text with
/// its emoji and, for attachments, a card or a picture preview.  Rows alternate
/// their background colour.
///
/// Lines are measured once per width, cached next to the text, and the cache is
/// thrown away by font changes and by a preview that has finished loading.
/// </summary>
sealed class ChatLog : ScrollableControl
{
    /// <summary>
    /// Measuring and drawing runs with the same single-line, unpadded flags keeps the widths from
    /// Layout equal to what OnPaint draws; NoPrefix keeps '&amp;' as a literal character.
    /// </summary>
    const TextFormatFlags TF = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

    /// <summary>
    /// Cleared and refilled on every paint, so it only holds cards from the last paint, in client
    /// coordinates.
    /// </summary>
    readonly List<(Rectangle Rect, Msg M)> _hits = [];   // attachment cards on screen
    public Func<Attach, Task<string>> Fetch;             // gives the local path of the file
    public event Action<Attach> AttachmentClicked;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        Cursor = _hits.Any(h => h.Rect.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // The first card under the pointer wins, and at most one click event is raised.
        foreach (var (rect, m) in _hits)
            if (rect.Contains(e.Location) && m.Att != null) { AttachmentClicked?.Invoke(m.Att); break; }
        base.OnMouseClick(e);
    }

    /// <summary>Shrink a picture to a preview.  Pictures smaller than the preview
    /// keep their size.</summary>
    async void LoadThumb(Msg m)
    {
        // Only pictures get a preview, and only when Fetch is set; any other attachment stays a
        // plain card.
        if (m.Att == null || !m.Att.IsImage || Fetch == null) return;
        m.AttStatus = "pobieranie…";
        try
        {
            var path = await Fetch(m.Att);
            using var fs = System.IO.File.OpenRead(path);
            using var src = Image.FromStream(fs);
            // Fits the preview into 260×200 without ever enlarging it: a 1040×400 picture gives k
            // = min(0.25, 0.5) = 0.25, so 260×100; a 100×50 picture gives k = 1.
            var k = Math.Min(1.0, Math.Min(260.0 / src.Width, 200.0 / src.Height));
            // Math.Max(1, …) keeps a very thin picture from producing a zero-sized bitmap.
            var img = new Bitmap(Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k)));
            using (var g = Graphics.FromImage(img))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, img.Width, img.Height);
            }
            m.Thumb = img; m.AttStatus = "";
        }
        catch (Exception ex) { m.AttStatus = "nie udało się pobrać: " + ex.Message; }
        // The download may outlast the control; everything below touches it.
        if (IsDisposed) return;
        // Forces Layout to run again, so the card takes the preview's size or keeps the card size
        // to show the status.
        m.LayoutWidth = -1;
        // Read before Relayout, because a taller list would make AtEnd false.
        var wasAtEnd = AtEnd;
        Relayout();
        if (wasAtEnd) ScrollEnd();
        Invalidate();
    }

    /// <summary>
    /// Repaints the view now and then while animated emoji are on screen.  The timer
    /// costs nothing when none were painted lately.
    /// </summary>
    bool _animatedPainted;
    readonly System.Windows.Forms.Timer _anim = new() { Interval = 120 };

    /// <summary>One piece of a message with its position relative to the top of the
    /// message's text and how wide it is.  Computed when the text is laid out for a
    /// new width, and reused for every paint.</summary>
    readonly record struct Run(string Text, Emoji.Def Emo, int X, int Y, int W);

    /// <summary>
    /// _total is the sum of _h; _layouting stops Relayout from re-entering when changing the scroll
    /// size raises a resize.
    /// </summary>
    readonly List<Msg> _msgs = [];
    readonly List<int> _h = [];      // height of each message, parallel to _msgs
    int _total;
    bool _layouting;
    Font _bold;                     // the header uses the body font in bold

    public ChatLog()
    {
        // Double buffering avoids flicker, and ResizeRedraw repaints on every resize because the
        // layout depends on the width.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        AutoScroll = true;
        // The flag is cleared before repainting, so a paint that draws no animated emoji stops
        // further ticks from repainting; while hidden or minimised the flag is kept, and
        // repainting resumes once the view is shown.
        _anim.Tick += (_, _) => { if (_animatedPainted && Visible && (FindForm()?.WindowState != FormWindowState.Minimized)) { _animatedPainted = false; Invalidate(); } };
        _anim.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _anim.Dispose(); _bold?.Dispose(); foreach (var m in _msgs) m.Thumb?.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// All sizes follow Font.Height: at 16 px the header is 27, Pad is 8 and an emoji is 22.
    /// </summary>
    int HeaderH => (int)(Font.Height * 1.7);   // who + time
    int Pad => Font.Height / 2;
    int EmoSize => (int)(Font.Height * 1.4);
    Font Bold => _bold ??= new Font(Font, FontStyle.Bold);

    /// <summary>
    /// With an unbounded size and TF, this returns the single-line width of the string.
    /// </summary>
    static int TextW(string s, Font f) => TextRenderer.MeasureText(s, f, new Size(int.MaxValue, int.MaxValue), TF).Width;

    /// <summary>Turn a message's text into lines of runs.  <paramref name="width"/> is
    /// the width of the control.  Nothing touches the screen in here.</summary>
    void Layout(Msg m, int width)
    {
        // The same width means Runs, BodyHeight and the card fields are still valid.
        if (m.LayoutWidth == width) return;
        m.LayoutWidth = width;
        m.Runs.Clear();
        // At width 400 with Pad 8, lines wrap at 376 px; at Font.Height 16 a line is max(16, 22) +
        // 1 = 23 px tall.
        int maxW = Math.Max(20, width - 3 * Pad), lineH = Math.Max(Font.Height, EmoSize) + 1;
        // The width of one space, taken as the difference between "a a" and "aa".
        int spaceW = Math.Max(2, TextW("a a", Font) - TextW("aa", Font));
        int x = 0, y = 0;
        // An attachment lays out its caption instead of the raw text.
        var run = m.Att != null ? m.Att.Caption : m.Text;
        foreach (var part in Emoji.Split(run))
        {
            // An emoji is a fixed-width run of EmoSize and wraps like a word.
            if (part.Emoji != null) { Add(null, part.Emoji, EmoSize); continue; }
            // CRLF is turned into a single line break; each piece after the first starts a new
            // line.
            var lines = part.Text.Replace("\r\n", "\n").Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                if (li > 0) NewLine();
                foreach (var word in SplitWords(lines[li]))
                {
                    if (word.Length == 0) continue;
                    if (word[0] == ' ') { if (x > 0) x += spaceW * word.Length; continue; }  // a leading space only indents
                    var ww = TextW(word, Font);
                    if (ww <= maxW) { Add(word, null, ww); continue; }
                    // A word wider than the whole line is cut character by character. A piece is
                    // flushed once the next character would pass the space left on the line. Every
                    // piece keeps at least one character, so even a single over-wide character
                    // still moves forward.
                    var piece = ""; foreach (var c in word) { if (piece.Length > 0 && TextW(piece + c, Font) > maxW - x) { Add(piece, null, TextW(piece, Font)); NewLine(); piece = ""; } piece += c; }
                    if (piece.Length > 0) Add(piece, null, TextW(piece, Font));
                }
            }
        }
        // An attachment with an empty caption has no text area; otherwise the height is the last
        // line's top plus one line, so empty text still takes one line.
        m.BodyHeight = run.Length == 0 && m.Att != null ? 0 : y + lineH;
        if (m.Att != null)
        {
            // The card sits 2 px below the text when there is text.
            m.AttY = m.BodyHeight + (m.BodyHeight > 0 ? 2 : 0);
            if (m.Thumb != null) { m.AttW = m.Thumb.Width; m.AttH = m.Thumb.Height; }
            else { m.AttW = Math.Min(Math.Max(120, maxW), lineH * 14); m.AttH = lineH * 2 + 4; }
            m.BodyHeight = m.AttY + m.AttH + 2;
        }

        void NewLine() { x = 0; y += lineH; }
        // Wraps only when the line already holds something, so a run that starts a line is always
        // placed, even if it is too wide.
        void Add(string text, Emoji.Def emo, int w)
        {
            if (x > 0 && x + w > maxW) NewLine();
            m.Runs.Add(new Run(text, emo, x, y, w));
            x += w;
        }
    }

    // The text is split into alternating runs of spaces and of other characters.
    static IEnumerable<string> SplitWords(string s)
    {
        // "a  bc" yields "a", "  ", "bc".
        for (int i = 0; i < s.Length;)
        {
            int j = i; bool ws = s[i] == ' ';
            while (j < s.Length && (s[j] == ' ') == ws) j++;
            yield return s[i..j];
            i = j;
        }
    }

    int HeightOf(Msg m, int width)
    {
        Layout(m, width);
        // The body starts at HeaderH - 2, which matches bodyTop in OnPaint.
        return HeaderH + m.BodyHeight + Pad - 2;
    }

    /// <summary>
    /// AutoScrollPosition.Y is zero or negative, so its negation is how far the view has scrolled;
    /// a 4 px slack still counts as the end.
    /// </summary>
    bool AtEnd => -AutoScrollPosition.Y + ClientSize.Height >= _total - 4;

    public void MarkDelivered(long cid)
    {
        // Invalidates only on a change, so repeated calls for the same cid do nothing.
        foreach (var m in _msgs) if (m.Mine && m.Cid == cid && !m.Delivered) { m.Delivered = true; Invalidate(); }
    }

    public void SetSecure(long cid, bool secure)
    {
        foreach (var m in _msgs) if (m.Mine && m.Cid == cid) { m.Secure = secure; Invalidate(); }
    }

    public void Add(string who, bool mine, string text, DateTime time, long cid = 0, bool secure = false)
    {
        // Your own messages always scroll to the end; others do so only when the view was already
        // there.
        var wasAtEnd = AtEnd || mine;
        var m = new Msg { Who = who, Mine = mine, Text = text, Time = time, Cid = cid, Att = Attach.Parse(text), Secure = secure };
        _msgs.Add(m);
        Relayout();
        if (wasAtEnd) ScrollEnd();
        Invalidate();
        // Runs after the layout; LoadThumb returns at its first await, so Add does not wait for
        // the download.
        if (m.Att is { IsImage: true }) LoadThumb(m);
    }

    /// <summary>
    /// Asks for the full height; the scroll position is limited to the scrollable range, so the
    /// view lands at the bottom.
    /// </summary>
    void ScrollEnd() => AutoScrollPosition = new Point(0, _total);

    /// <summary>
    /// Lay the messages out again and make the end of the list visible.
    /// </summary>
    public void ScrollToEnd() { Relayout(); ScrollEnd(); Invalidate(); }

    /// <summary>Measure every message at the current client width and set the
    /// scrollable height to their sum.</summary>
    void Relayout()
    {
        // Setting the scrollable height may show or hide the scroll bar, which changes
        // the client width; a second pass measures again at the new width.
        if (_layouting) return;
        _layouting = true;
        try
        {
        // A second pass runs only when the first one changed the client width.
        for (int pass = 0; pass < 2; pass++)
        {
        var w = ClientSize.Width;
        _h.Clear(); _total = 0;
        // Heights are rebuilt from scratch each pass, in the same order as _msgs.
        foreach (var m in _msgs) { var h = HeightOf(m, w); _h.Add(h); _total += h; }
        AutoScrollMinSize = new Size(0, _total);
        if (ClientSize.Width == w) return;
        }
        }
        finally { _layouting = false; }
    }

    protected override void OnFontChanged(EventArgs e)
    {
        // The bold font is rebuilt from the new font on its next use.
        _bold?.Dispose(); _bold = null;
        // Every cached layout depends on the font's measurements.
        foreach (var m in _msgs) m.LayoutWidth = -1;
        base.OnFontChanged(e);
        Relayout();
    }

    protected override void OnResize(EventArgs e)
    {
        // Read before base.OnResize, because the new client height changes AtEnd.
        var wasAtEnd = AtEnd;
        base.OnResize(e);
        Relayout();
        if (wasAtEnd) ScrollEnd();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        _hits.Clear();
        // top starts at the scroll offset, so every row's y is in client coordinates.
        var top = AutoScrollPosition.Y; var w = ClientSize.Width; var now = Environment.TickCount64;
        // The _h bound keeps paint within the rows Relayout has measured.
        for (int i = 0; i < _msgs.Count && i < _h.Count; i++)
        {
            var h = _h[i];
            // Rows above the clip are skipped, but their heights still move top; the loop ends at
            // the first row below the clip.
            if (top + h < e.ClipRectangle.Top) { top += h; continue; }
            if (top > e.ClipRectangle.Bottom) break;
            var m = _msgs[i];
            var rect = new Rectangle(0, top, w, h);
            using (var b = new SolidBrush(i % 2 == 0 ? Color.White : Color.FromArgb(244, 242, 232))) g.FillRectangle(b, rect);
            var nameColor = m.Mine ? Color.FromArgb(0, 51, 153) : Color.FromArgb(160, 20, 20);

            // The delivery check and the padlock sit to the left of the time.
            var tm = m.Time.ToString("H:mm:ss");
            var tmw = TextRenderer.MeasureText(tm, Font).Width;
            // right moves leftward as the check and then the padlock are each placed left of the
            // item before.
            int right = w - tmw - Pad - 8;
            if (m.Delivered)
            {
                // The check is ck pixels wide and centred on the header's middle line.
                var ck = Math.Max(6, Font.Height / 2);          // a two-stroke check
                var ckx = right - ck;
                int cym = top + HeaderH / 2;
                using var cp = new Pen(Color.FromArgb(40, 150, 60), Math.Max(2f, Font.Height / 8f));
                g.DrawLines(cp, new[] { new Point(ckx, cym), new Point(ckx + ck / 3, cym + ck / 2 - 1), new Point(ckx + ck, cym - ck / 2) });
                right = ckx - 8;
            }
            if (m.Secure)
            {
                // a padlock
                var lk = Math.Max(8, Font.Height * 2 / 3);
                var lkx = right - lk;
                int lym = top + HeaderH / 2 - lk / 3;
                using (var fill = new SolidBrush(Color.FromArgb(200, 150, 20)))
                using (var p = new Pen(Color.FromArgb(110, 80, 10), Math.Max(1.5f, Font.Height / 10f)))
                {
                    g.FillRectangle(fill, lkx, lym + lk / 3, lk, lk * 2 / 3);          // the body …
                    g.DrawArc(p, lkx + lk / 5, lym - lk / 6, lk * 3 / 5, lk * 3 / 5, 180, 180);   // … and the shackle
                }
            }
            TextRenderer.DrawText(g, tm, Font, new Rectangle(w - tmw - Pad - 2, top, tmw + 4, HeaderH), Color.Gray, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, m.Who, Bold, new Rectangle(Pad, top, Math.Max(10, w - tmw - 3 * Pad), HeaderH), nameColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            var bodyLeft = Pad * 2;
            // The body starts where HeightOf assumed, 2 px into the header.
            var bodyTop = top + HeaderH - 2;
            // Must equal lineH in Layout; text and emoji are centred in it: with lineH 23, text at
            // 16 px sits 3 px down and a 22 px emoji 0 px down.
            var lineH = Math.Max(Font.Height, EmoSize) + 1;
            foreach (var r in m.Runs)
            {
                if (r.Emo != null)
                {
                    Emoji.Draw(g, r.Emo, new Rectangle(bodyLeft + r.X, bodyTop + r.Y + (lineH - EmoSize) / 2, EmoSize, EmoSize), now);
                    if (r.Emo.Frames > 1) _animatedPainted = true;
                }
                else TextRenderer.DrawText(g, r.Text, Font, new Point(bodyLeft + r.X, bodyTop + r.Y + (lineH - Font.Height) / 2), Color.Black, TF);
            }
            if (m.Att != null)
            {
                var card = new Rectangle(bodyLeft, bodyTop + m.AttY, m.AttW, m.AttH);
                // Both previews and plain cards are recorded for the mouse handlers.
                _hits.Add((card, m));
                if (m.Thumb != null) { g.DrawImage(m.Thumb, card); using (var b = new Pen(Color.FromArgb(172, 168, 153))) g.DrawRectangle(b, card.X, card.Y, card.Width - 1, card.Height - 1); }
                else
                {
                    using (var b = new SolidBrush(Xp.Body)) g.FillRectangle(b, card);
                    using (var p = new Pen(Xp.TextBorder)) g.DrawRectangle(p, card.X, card.Y, card.Width - 1, card.Height - 1);
                    // Pictures show their download status after the label; other files show a
                    // prompt to open them.
                    var how = m.Att.IsImage ? (m.AttStatus != "" ? "zdjęcie: " + m.AttStatus : "zdjęcie") : "kliknij, aby otworzyć";
                    TextRenderer.DrawText(g, m.Att.Name, Bold, new Rectangle(card.X + Pad, card.Y + 2, card.Width - 2 * Pad, lineH), Color.FromArgb(0, 51, 153), TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, Attach.Human(m.Att.PlainSize) + " · " + how, Font, new Rectangle(card.X + Pad, card.Y + 2 + lineH, card.Width - 2 * Pad, lineH), Color.Gray, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                }
            }
            top += h;
        }
    }

    /// <summary>
    /// State for one message. The layout fields (Runs, BodyHeight, AttY/AttW/AttH) are valid only
    /// while LayoutWidth equals the width they were built for; -1 forces a rebuild.
    /// </summary>
    sealed class Msg
    {
        public string Who = "", Text = "";
        public bool Mine;
        public DateTime Time;
        public int BodyHeight;                          // below the name and time
        public List<Run> Runs = [];                     // what OnPaint has to do
        public int LayoutWidth = -1;

        public string AttStatus = "";
        public Attach Att;
        public Bitmap Thumb;                            // the preview for a picture; null while it downloads
        public int AttY, AttW, AttH;                    // where the card sits in the body, in px
        /// <summary>
        /// MarkDelivered and SetSecure find messages by this value; it defaults to 0.
        /// </summary>
        public long Cid;
        public bool Delivered;
        public bool Secure;
    }
}
