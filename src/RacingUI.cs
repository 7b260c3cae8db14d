using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace TortaTra {
/// <summary>
/// A dark rounded card that holds other controls. The corners outside the rounded path take the
/// parent's colour, so the card sits on any page background.
/// </summary>
public class RacingCard : Panel {
    public RacingCard() {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = UI.Panel; ForeColor = UI.Text;
    }
    /// <summary>
    /// The diameter is capped at the rectangle's shorter side, so a radius of half the height gives
    /// a pill, e.g. radius 17 on a 34-pixel-high track.
    /// </summary>
    public static GraphicsPath Round(Rectangle r, int radius) {
        GraphicsPath path = new GraphicsPath();
        int d = Math.Max(1, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
        path.AddArc(r.X, r.Y, d, d, 180, 90);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }
    /// <summary>
    /// The colour around a rounded shape: the parent's, or the page background when the parent is
    /// transparent or missing.
    /// </summary>
    internal static Color Outside(Control c) { return c.Parent == null || c.Parent.BackColor.A < 255 ? UI.Bg : c.Parent.BackColor; }
    protected override void OnPaintBackground(PaintEventArgs e) {
        using (SolidBrush b = new SolidBrush(Outside(this))) e.Graphics.FillRectangle(b, ClientRectangle);
    }
    protected override void OnPaint(PaintEventArgs e) {
        if (Width < 3 || Height < 3) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath p = Round(new Rectangle(1, 1, Width - 3, Height - 3), 12))
        using (SolidBrush fill = new SolidBrush(UI.Panel))
        using (Pen pen = new Pen(Color.FromArgb(55, 60, 64))) { e.Graphics.FillPath(fill, p); e.Graphics.DrawPath(pen, p); }
        base.OnPaint(e);
    }
}

/// <summary>
/// The owner-drawn button of every window. Primary fills with the accent, Active marks the current
/// navigation entry, and IconKind ("server", "user", "history" or "link") draws a line icon before
/// the text. Setting Primary or Active does not repaint; callers Invalidate.
/// </summary>
public class RacingButton : Button {
    public bool Primary, Active;
    public string IconKind;
    bool hover, down;
    public RacingButton() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
        BackColor = UI.Panel; ForeColor = UI.Text; Size = new Size(180, 42);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(RacingCard.Outside(this));
        if (Width < 4 || Height < 4) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
        Color fill = !Enabled ? Color.FromArgb(30, 32, 35)
            : Primary ? (down ? Color.FromArgb(200, 188, 25) : hover ? Color.FromArgb(255, 240, 70) : UI.Accent)
            : Active ? Color.FromArgb(52, 47, 10)
            : down ? Color.FromArgb(22, 24, 27) : hover ? Color.FromArgb(40, 44, 48) : UI.Panel;
        Color border = !Enabled ? Color.FromArgb(45, 48, 52) : Active || (Focused && !Primary) ? UI.Accent : Primary ? UI.Accent : Color.FromArgb(62, 67, 71);
        using (GraphicsPath p = RacingCard.Round(r, 8))
        using (SolidBrush b = new SolidBrush(fill))
        using (Pen pen = new Pen(border, Active ? 2f : 1f)) { g.FillPath(b, p); g.DrawPath(pen, p); }
        // The active entry also gets an accent bar on its left edge.
        if (Active && Enabled) using (SolidBrush bar = new SolidBrush(UI.Accent)) g.FillRectangle(bar, 1, 8, 4, Math.Max(0, Height - 16));
        Color text = !Enabled ? UI.Muted : Primary ? UI.Bg : Active ? UI.Accent : ForeColor;
        Rectangle area = new Rectangle(8, 0, Width - 16, Height);
        TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        if (!string.IsNullOrEmpty(IconKind)) {
            int s = Math.Min(20, Height - 12);
            if (s > 6) { DrawIcon(g, new Rectangle(16, (Height - s) / 2, s, s), text); area = new Rectangle(24 + s, 0, Width - 30 - s, Height); }
        } else flags |= TextFormatFlags.HorizontalCenter;
        TextRenderer.DrawText(g, Text, Font, area, text, flags);
    }
    void DrawIcon(Graphics g, Rectangle r, Color color) {
        using (Pen pen = new Pen(color, 1.8f)) {
            pen.StartCap = pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
            int x = r.X, y = r.Y, w = r.Width, h = r.Height;
            switch (IconKind) {
                case "server":
                    // Two stacked units with a status light each.
                    g.DrawRectangle(pen, x, y + 1, w, h / 2 - 2); g.DrawRectangle(pen, x, y + h / 2 + 1, w, h / 2 - 2);
                    g.DrawLine(pen, x + w - 5, y + h / 4, x + w - 4, y + h / 4); g.DrawLine(pen, x + w - 5, y + 3 * h / 4, x + w - 4, y + 3 * h / 4);
                    break;
                case "user":
                    g.DrawEllipse(pen, x + w / 4, y, w / 2, h / 2);
                    g.DrawArc(pen, x, y + h / 2 + 1, w, h, 180, 180);
                    break;
                case "history":
                    g.DrawEllipse(pen, x, y, w, h);
                    g.DrawLine(pen, x + w / 2, y + h / 2, x + w / 2, y + h / 5);
                    g.DrawLine(pen, x + w / 2, y + h / 2, x + 3 * w / 4, y + h / 2);
                    break;
                case "link":
                    // Two links of a chain, crossing at the centre.
                    using (GraphicsPath a = RacingCard.Round(new Rectangle(x, y + h / 4, w * 3 / 5, h / 2), h / 4)) g.DrawPath(pen, a);
                    using (GraphicsPath b = RacingCard.Round(new Rectangle(x + w * 2 / 5, y + h / 4, w * 3 / 5, h / 2), h / 4)) g.DrawPath(pen, b);
                    break;
            }
        }
    }
}

/// <summary>
/// The banner at the top of the file library, the client and their dialogs, painted like
/// CenterBanner: diagonal stripes, the logo file when it exists, and an accent wedge. DisplayTitle
/// and DisplaySubtitle replace the program's default texts.
/// </summary>
public class BrandHeader : Control {
    public bool ClientMode;
    public string DisplayTitle, DisplaySubtitle;
    Image logo;
    public BrandHeader() {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Dock = DockStyle.Fill; Margin = new Padding(0, 0, 0, 8);
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "tortatra-brand.png");
        if (File.Exists(path)) using (Image loaded = Image.FromFile(path)) logo = new Bitmap(loaded);
    }
    protected override void Dispose(bool disposing) { if (disposing && logo != null) logo.Dispose(); base.Dispose(disposing); }
    protected override void OnPaint(PaintEventArgs e) {
        if (Width < 2 || Height < 2) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(24, 29, 31), UI.Bg, 0f))
            g.FillRectangle(brush, ClientRectangle);
        using (Pen pen = new Pen(Color.FromArgb(20, 255, 255, 255))) for (int x = -Height; x < Width; x += 7) g.DrawLine(pen, x, Height, x + Height, 0);
        int left = 22;
        // The logo takes the left part of the banner, at most 220 x (height - 30) pixels.
        if (logo != null) {
            int h = Math.Max(1, Height - 30), w = Math.Min(220, Math.Max(1, logo.Width * h / Math.Max(1, logo.Height)));
            g.DrawImage(logo, new Rectangle(18, 15, w, h)); left = 36 + w;
        }
        string title = DisplayTitle ?? (ClientMode ? "TORTATRA CLIENT" : "TORTATRA AUTOFILE");
        string subtitle = DisplaySubtitle ?? (ClientMode ? "เลือกไฟล์ออริ • เลือก Stage • บันทึก BIN ใหม่" : "คลังไฟล์รีแมพ • Original / Tune / EGR Off");
        int top = Math.Max(4, Height / 2 - 48);
        using (Font f = new Font("Segoe UI", 10, FontStyle.Bold | FontStyle.Italic))
            TextRenderer.DrawText(g, ClientMode ? "/  CLIENT" : "/  FILE LIBRARY", f, new Point(left, top), UI.Muted);
        using (Font f = new Font("Segoe UI", Width < 700 ? 20 : 26, FontStyle.Bold))
            TextRenderer.DrawText(g, title, f, new Rectangle(left, top + 22, Width - left - 110, 48), UI.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        using (Font f = new Font("Segoe UI", 10))
            TextRenderer.DrawText(g, subtitle, f, new Rectangle(left + 2, top + 72, Width - left - 110, 26), UI.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        using (SolidBrush accent = new SolidBrush(UI.Accent)) {
            g.FillPolygon(accent, new Point[] { new Point(Width - 90, Height), new Point(Width - 64, Height), new Point(Width, Height - 70), new Point(Width, Height - 96) });
            g.FillRectangle(accent, 0, Height - 2, Width, 2);
        }
    }
}

public static class ResponsiveUI {
    /// <summary>
    /// Fits the form into the working area of its screen and centres it there. The form keeps its
    /// MinimumSize where the screen allows; on a smaller screen the minimum is lowered to the area.
    /// </summary>
    public static void Fit(Form form) {
        Rectangle area = Screen.FromControl(form).WorkingArea;
        Size min = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
        form.MinimumSize = min;
        int w = Math.Max(min.Width, Math.Min(form.Width, area.Width)), h = Math.Max(min.Height, Math.Min(form.Height, area.Height));
        form.Bounds = new Rectangle(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
    }
}
}
