/*
 * Names the status, action and logo icons the controls draw.
 */
using System.Drawing.Drawing2D;

namespace GGMessenger;

public enum Ico { Available, Away, Busy, Invisible, Offline, Add, Remove, Rename, Logo }

/// <summary>Draws every Ico in code, so no image files are needed.</summary>
public static class Icons
{
    public static void Draw(Graphics g, Rectangle r, Ico icon)
    {
        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float w = r.Width, x = r.X, y = r.Y;
        RectangleF dot = new(x + w * 0.2f, y + w * 0.2f, w * 0.6f, w * 0.6f);
        switch (icon)
        {
            case Ico.Available: Dot(g, dot, Color.FromArgb(60, 180, 60)); break;
            case Ico.Away: Dot(g, dot, Color.FromArgb(245, 170, 30)); break;
            case Ico.Busy: Dot(g, dot, Color.FromArgb(215, 40, 40)); break;
            case Ico.Offline: Dot(g, dot, Color.FromArgb(160, 160, 160)); break;
            case Ico.Invisible:
                using (var p = new Pen(Color.FromArgb(140, 140, 140), Math.Max(1f, w / 10)))
                    g.DrawEllipse(p, dot);
                break;
            case Ico.Add:
            case Ico.Remove:
            {
                // A plus or a minus made of thick bars with a dark outline.
                float t = w * 0.24f, m = w * 0.12f;
                using var path = new GraphicsPath();
                path.AddRectangle(new RectangleF(x + m, y + (w - t) / 2, w - 2 * m, t));
                if (icon == Ico.Add) path.AddRectangle(new RectangleF(x + (w - t) / 2, y + m, t, w - 2 * m));
                path.FillMode = FillMode.Winding;
                using var b = new SolidBrush(icon == Ico.Add ? Color.FromArgb(50, 160, 50) : Color.FromArgb(210, 40, 40));
                using var p = new Pen(icon == Ico.Add ? Color.FromArgb(20, 90, 20) : Color.FromArgb(120, 20, 20));
                g.FillPath(b, path);
                g.DrawPath(p, path);
                break;
            }
            case Ico.Rename:
            {
                // A yellow pencil lying from bottom left to top right.
                float s = w / 16f;
                PointF[] body = [new(x + 3 * s, y + 11 * s), new(x + 11 * s, y + 3 * s), new(x + 13 * s, y + 5 * s), new(x + 5 * s, y + 13 * s)];
                PointF[] tip = [new(x + 3 * s, y + 11 * s), new(x + 5 * s, y + 13 * s), new(x + 1.5f * s, y + 14.5f * s)];
                using var b = new SolidBrush(Color.FromArgb(250, 200, 60));
                using var tb = new SolidBrush(Color.FromArgb(90, 70, 50));
                using var p = new Pen(Color.FromArgb(120, 90, 20));
                g.FillPolygon(b, body);
                g.DrawPolygon(p, body);
                g.FillPolygon(tb, tip);
                break;
            }
            case Ico.Logo:
            {
                // A blue speech bubble with a yellow sun inside.
                RectangleF bub = new(x + w * 0.05f, y + w * 0.08f, w * 0.9f, w * 0.68f);
                PointF[] tail = [new(x + w * 0.25f, y + w * 0.6f), new(x + w * 0.45f, y + w * 0.7f), new(x + w * 0.15f, y + w * 0.95f)];
                using var b = new SolidBrush(Color.FromArgb(49, 106, 197));
                g.FillEllipse(b, bub);
                g.FillPolygon(b, tail);
                using var sun = new SolidBrush(Color.FromArgb(255, 210, 60));
                g.FillEllipse(sun, x + w * 0.32f, y + w * 0.24f, w * 0.36f, w * 0.36f);
                break;
            }
        }
        g.SmoothingMode = old;
    }

    private static void Dot(Graphics g, RectangleF r, Color c)
    {
        using var b = new SolidBrush(c);
        using var p = new Pen(ControlPaint.Dark(c));
        g.FillEllipse(b, r);
        g.DrawEllipse(p, r);
    }

    /// <summary>A transparent size×size bitmap of the icon, for menus and the tray.</summary>
    public static Bitmap Bmp(Ico icon, int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Transparent);
        Draw(g, new Rectangle(0, 0, size, size), icon);
        return bmp;
    }

    public static Ico ForStatus(string code) => code switch
    {
        "available" => Ico.Available,
        "away" => Ico.Away,
        "busy" => Ico.Busy,
        "invisible" => Ico.Invisible,
        _ => Ico.Offline
    };

    public static string Label(string code) => code switch
    {
        "available" => "Dostępny",
        "away" => "Zaraz wracam",
        "busy" => "Zajęty",
        "invisible" => "Niewidoczny",
        _ => "Niedostępny"
    };
}
