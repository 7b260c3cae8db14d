/*
 * Lays out a login form from controls the caller creates and wires, and defines several
 * custom-painted controls: rounded cards, a server choice tile, a permission checkbox and a
 * banner. Build nests the form, a padded scrolling panel, a CenterCard and a two-column table,
 * with artwork on the left and an eleven-row form on the right. A Resize handler collapses the
 * artwork column on narrow windows. Input wraps each text box in a rounded frame, optionally
 * beside an action button.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace TortaTra {
public static class LoginPresentation {
    /// <summary>
    /// Only places and styles the given controls; click and key handling stay with the caller.
    /// </summary>
    public static void Build(Form form, TextBox username, TextBox password, CheckBox remember, Button show,
            Button login, Label message) {
        Panel outer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(38), AutoScroll = true };
        form.Controls.Add(outer);
        CenterCard card = new CenterCard { Dock = DockStyle.Fill, Padding = new Padding(18), Margin = Padding.Empty };
        outer.Controls.Add(card);
        TableLayoutPanel columns = CenterUI.Table(2, 1);
        columns.BackColor = Color.Transparent;
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        card.Controls.Add(columns);
        LoginArtwork art = new LoginArtwork();
        columns.Controls.Add(art, 0, 0);
        TableLayoutPanel p = CenterUI.Table(1, 11);
        p.BackColor = Color.Transparent;
        p.Padding = new Padding(34, 18, 20, 8);
        p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Fixed heights for rows 0 to 9: eyebrow, title, subtitle, username label and box,
        // password label and box, remember checkbox, its detail line, and the login button. The
        // message label in row 10 takes the remaining height.
        int[] rows = new int[] { 35, 65, 48, 30, 58, 30, 58, 52, 30, 70 };
        foreach (int r in rows) p.RowStyles.Add(new RowStyle(SizeType.Absolute, r));
        p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Label eyebrow = UI.Label("▎ CLIENT LOGIN");
        eyebrow.ForeColor = UI.Accent;
        eyebrow.Font = new Font("Segoe UI", 15, FontStyle.Bold);
        Label title = UI.Label("เข้าสู่ระบบ");
        title.Font = new Font("Segoe UI", 32, FontStyle.Bold);
        Label sub = UI.Label("เข้าสู่ระบบเพื่อใช้งานคลังรถ");
        sub.ForeColor = UI.Muted;
        sub.Font = new Font("Segoe UI", 14);
        p.Controls.Add(eyebrow, 0, 0);
        p.Controls.Add(title, 0, 1);
        p.Controls.Add(sub, 0, 2);
        p.Controls.Add(UI.Label("ชื่อผู้ใช้ (Username)"), 0, 3);
        p.Controls.Add(Input(username, null), 0, 4);
        p.Controls.Add(UI.Label("รหัสผ่าน (Password)"), 0, 5);
        p.Controls.Add(Input(password, show), 0, 6);
        remember.Font = new Font("Segoe UI", 12, FontStyle.Bold);
        remember.Margin = new Padding(0, 15, 0, 0);
        p.Controls.Add(remember, 0, 7);
        Label rememberDetail = UI.Label("เข้าให้อัตโนมัติครั้งถัดไป · เข้ารหัสข้อมูลบนเครื่องนี้");
        rememberDetail.Font = new Font("Segoe UI", 10);
        rememberDetail.ForeColor = UI.Muted;
        p.Controls.Add(rememberDetail, 0, 8);
        CenterUI.ButtonFit(login);
        login.Font = new Font("Segoe UI", 20, FontStyle.Bold);
        p.Controls.Add(login, 0, 9);
        message.AutoSize = false;
        message.ForeColor = UI.Accent;
        message.Font = new Font("Segoe UI", 10);
        message.TextAlign = ContentAlignment.TopLeft;
        message.Padding = new Padding(0, 8, 0, 0);
        p.Controls.Add(message, 0, 10);
        columns.Controls.Add(p, 1, 0);
        CenterUI.Cue(username, "กรอกชื่อผู้ใช้");
        CenterUI.Cue(password, "กรอกรหัสผ่าน");
        username.AccessibleName = "ชื่อผู้ใช้";
        password.AccessibleName = "รหัสผ่าน";
        show.AccessibleName = "แสดงหรือซ่อนรหัสผ่าน";
        // Below 920 px of client width the artwork column drops to 0% and is hidden, and the form
        // column takes 100%. For example, width 800 gives outer padding 18 instead of 38. The
        // card's 610 px minimum height lets the outer panel's AutoScroll scroll rather than
        // squeeze the rows.
        form.Resize += delegate {
            bool narrow = form.ClientSize.Width < 920;
            columns.ColumnStyles[0].Width = narrow ? 0 : 40;
            columns.ColumnStyles[1].Width = narrow ? 100 : 60;
            art.Visible = !narrow;
            outer.Padding = new Padding(narrow ? 18 : 38);
            card.MinimumSize = new Size(0, 610);
        };
    }
    /// <summary>
    /// With no action button, the box goes straight into the frame. Otherwise a two-column row
    /// gives the button a fixed 65 px and the box the rest of the width.
    /// </summary>
    static Control Input(TextBox box, Button action) {
        CenterCard frame = new CenterCard { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 12, 8),
            Margin = new Padding(0, 0, 0, 6) };
        box.BorderStyle = BorderStyle.None;
        box.Font = new Font("Segoe UI", 16);
        // This background matches the dark card so the borderless box blends into its frame.
        box.BackColor = Color.FromArgb(24, 29, 31);
        box.ForeColor = UI.Text;
        if (action == null) frame.Controls.Add(box);
        else {
            TableLayoutPanel row = CenterUI.Table(2, 1);
            row.BackColor = Color.Transparent;
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 65));
            row.Controls.Add(box, 0, 0);
            CenterUI.ButtonFit(action);
            action.Margin = Padding.Empty;
            row.Controls.Add(action, 1, 0);
            frame.Controls.Add(row);
        }
        return frame;
    }
}

/// <summary>
/// Paints a rounded card with a vertical dark gradient and a gray border.
/// </summary>
public class CenterCard : RacingCard {
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (Width < 3 || Height < 3) return;
        // The rectangle is inset by 1 px and shrunk by 3, so the border pen stays inside the
        // client area.
        using (GraphicsPath p = RacingCard.Round(new Rectangle(1, 1, Width - 3, Height - 3), 12))
        using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(28, 33, 35), Color.FromArgb(13, 17, 19), 90))
        using (Pen pen = new Pen(Color.FromArgb(110, 119, 121))) {
            e.Graphics.FillPath(brush, p); e.Graphics.DrawPath(pen, p);
        }
    }
}

/// <summary>
/// Remote and Selected are plain fields with no repaint of their own; after changing them the owner
/// must invalidate the control to see the change.
/// </summary>
public class ServerChoice : RacingButton {
    public bool Remote, Selected;
    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A rectangle shrunk by 5 would be empty or negative at these sizes, so nothing is drawn.
        if (Width < 3 || Height < 3) return;
        Rectangle r = new Rectangle(2, 2, Width - 5, Height - 5);
        using (GraphicsPath p = RacingCard.Round(r, 14))
        using (LinearGradientBrush brush = new LinearGradientBrush(r,
                Selected ? Color.FromArgb(48, 43, 7) : Color.FromArgb(34, 39, 42), Color.FromArgb(15, 19, 20), 90))
        using (Pen pen = new Pen(Selected ? UI.Accent : UI.Muted, Selected ? 2F : 1F)) {
            graphics.FillPath(brush, p); graphics.DrawPath(pen, p);
        }
        using (Pen pen = new Pen(Selected ? UI.Accent : UI.Text, 3)) {
            graphics.DrawEllipse(pen, 20, 18, 22, 22);
            // A selected tile gets an inner dot in the radio circle.
            if (Selected) graphics.DrawEllipse(pen, 26, 24, 10, 10);
            int x = 76, y = 25;
            // Remote draws three stacked server bars, each with a small status light; local draws
            // a monitor with a base line under it.
            if (Remote) {
                for (int i = 0; i < 3; i++) { graphics.DrawRectangle(pen, x, y + i * 17, 52, 12); graphics.DrawEllipse(pen, x + 42, y + 4 + i * 17, 3, 3); }
            } else {
                graphics.DrawRectangle(pen, x, y, 52, 35);
                graphics.DrawLines(pen, new Point[] { new Point(x - 6, y + 42), new Point(x + 58, y + 42), new Point(x + 52, y + 35) });
            }
            // A vertical divider at x = 153 separates the icon area from the text, which starts at
            // x = 166.
            graphics.DrawLine(pen, 153, 14, 153, Height - 14);
        }
        using (Font f = new Font("Segoe UI", 18, FontStyle.Bold))
            TextRenderer.DrawText(graphics, Remote ? "Server Dongle" : "เครื่องนี้ / localhost", f,
                new Rectangle(166, 16, Width - 175, 34), UI.Text, TextFormatFlags.EndEllipsis);
        using (Font f = new Font("Segoe UI", 10))
            TextRenderer.DrawText(graphics, Remote ? "เชื่อมต่อผ่าน Cloudflare" : "รัน Server บนเครื่องนี้", f,
                new Rectangle(168, 57, Width - 180, 30), UI.Muted, TextFormatFlags.EndEllipsis);
    }
}

public class PermissionRow : CheckBox {
    public string Detail;
    public PermissionRow() {
        // UserPaint hands all drawing to OnPaint, so the stock check glyph is replaced by the box
        // drawn below.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Dock = DockStyle.Fill;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 3, 0, 3);
    }
    /// <summary>
    /// Checked drives the fill and border colors, so any change forces a repaint.
    /// </summary>
    protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
        using (GraphicsPath p = RacingCard.Round(r, 6))
        using (SolidBrush fill = new SolidBrush(Checked ? Color.FromArgb(56, 51, 14) : Color.FromArgb(19, 24, 26)))
        using (Pen pen = new Pen(Checked ? Color.FromArgb(112, 102, 18) : Color.FromArgb(57, 63, 65))) {
            graphics.FillPath(fill, p); graphics.DrawPath(pen, p);
        }
        // An 18 px box centered vertically; for example, Height 40 gives y = 11.
        Rectangle box = new Rectangle(12, (Height - 18) / 2, 18, 18);
        using (SolidBrush fill = new SolidBrush(Checked ? UI.Accent : UI.Bg))
            graphics.FillRectangle(fill, box);
        using (Pen pen = new Pen(Checked ? UI.Accent : UI.Muted, 2F)) {
            graphics.DrawRectangle(pen, box);
            // The tick is drawn in the background color, so it shows against the accent-filled
            // box.
            if (Checked) { pen.Color = UI.Bg; graphics.DrawLines(pen, new Point[] {
                new Point(box.X + 3, box.Y + 9), new Point(box.X + 7, box.Y + 14), new Point(box.X + 15, box.Y + 4) }); }
        }
        // Text starts at x = 42, clear of the 18 px box that begins at x = 12.
        using (Font f = new Font("Segoe UI", 11, FontStyle.Bold))
            TextRenderer.DrawText(graphics, Text, f, new Rectangle(42, 0, Width - 48, Height),
                UI.Text, TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// In Sidebar mode it paints the logo and fixed titles; otherwise it paints Heading and Subtitle
/// with an accent bar. Both modes share the striped gradient background and the accent shapes along
/// the bottom edge.
/// </summary>
public class CenterBanner : Control {
    public bool Sidebar;
    public string Heading, Subtitle;
    Image logo;
    public CenterBanner() {
        DoubleBuffered = true;
        Dock = DockStyle.Fill;
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "tortatra-brand.png");
        if (File.Exists(path)) using (Image loaded = Image.FromFile(path)) logo = new Bitmap(loaded);
    }
    protected override void Dispose(bool disposing) { if (disposing && logo != null) logo.Dispose(); base.Dispose(disposing); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (Width < 2 || Height < 2) return;
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle,
            Color.FromArgb(24, 29, 31), UI.Bg, 0f))
            graphics.FillRectangle(brush, ClientRectangle);
        using (Pen pen = new Pen(Color.FromArgb(23, 255, 255, 255))) for (int x = -Height; x < Width; x += 7)
            graphics.DrawLine(pen, x, Height, x + Height, 0);
        using (SolidBrush accent = new SolidBrush(UI.Accent)) {
            // A slanted accent stripe sits in the bottom-right corner above the 2 px bottom rule.
            graphics.FillPolygon(accent, new Point[] { new Point(Width - 90, Height),
                new Point(Width - 64, Height), new Point(Width, Height - 70), new Point(Width, Height - 96) });
            graphics.FillRectangle(accent, 0, Height - 2, Width, 2);
        }
        if (Sidebar) {
            if (logo != null) graphics.DrawImage(logo, new Rectangle(12, 15, Width - 24, 70));
            using (Font f = new Font("Segoe UI", 11, FontStyle.Bold | FontStyle.Italic))
                TextRenderer.DrawText(graphics, "/  FILE LIBRARY", f, new Point(18, 103), UI.Muted);
            // Narrow sidebars under 180 px wide use a 10 pt title so it fits.
            using (Font f = new Font("Segoe UI", Width < 180 ? 10 : 14, FontStyle.Bold | FontStyle.Italic))
                TextRenderer.DrawText(graphics, "CONTROL CENTER", f, new Point(18, 126), UI.Text);
        } else {
            using (Font f = new Font("Segoe UI", 23, FontStyle.Bold))
                TextRenderer.DrawText(graphics, Heading, f, new Rectangle(18, 9, Width - 35, 48), UI.Text, TextFormatFlags.EndEllipsis);
            using (Font f = new Font("Segoe UI", 10))
                TextRenderer.DrawText(graphics, Subtitle, f, new Rectangle(22, 58, Width - 35, 28), UI.Muted, TextFormatFlags.Default);
            using (SolidBrush accent = new SolidBrush(UI.Accent)) graphics.FillRectangle(accent, 6, 18, 4, 28);
        }
    }
}
}
