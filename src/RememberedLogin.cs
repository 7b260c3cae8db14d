/*
 * Keeps one remembered username and password per server endpoint, encrypted with Windows DPAPI for
 * the current user under local application data. It also supplies the painted branding panel for
 * the login screen. The file name and the DPAPI entropy both come from the same normalized
 * endpoint. A file written for one server therefore fails to decrypt for another, and Load turns
 * that failure into null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace TortaTra {
public static class RememberedLogin {
    static string FilePath(string endpoint) {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTATRA", "Login", Wire.Hash(Encoding.UTF8.GetBytes(Normalize(endpoint))) + ".bin");
    }

    /// <summary>
    /// Accepts only a bare origin: no user info, query, fragment or path beyond "/". The scheme
    /// must be https, or http on a loopback host. Anything else throws, and so does a malformed or
    /// relative string passed to the Uri constructor.
    /// </summary>
    static string Normalize(string endpoint) {
        Uri uri = new Uri(endpoint);
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
            || uri.AbsolutePath != "/" || (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
            throw new InvalidOperationException("การเชื่อมต่อไม่ถูกต้อง");
        return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
    }

    /// <summary>
    /// Binds the ciphertext to the endpoint, so Unprotect succeeds only with the entropy it was
    /// protected with.
    /// </summary>
    static byte[] Entropy(string endpoint) {
        return Encoding.UTF8.GetBytes("TORTATRA LOGIN v1|" + Normalize(endpoint));
    }

    /// <summary>
    /// Returns null for every failure instead of throwing: a bad endpoint, a missing file, a file
    /// over 16 KiB, a decryption or XML error, a blank or over-40-character username, or an empty
    /// or over-128-character password. The decrypted bytes are zeroed in every case.
    /// </summary>
    public static LoginRequest Load(string endpoint) {
        byte[] plain = null;
        try {
            string path = FilePath(endpoint);
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024L) return null;
            plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(endpoint), DataProtectionScope.CurrentUser);
            LoginRequest request = Wire.FromXml<LoginRequest>(plain);
            if (string.IsNullOrWhiteSpace(request.Username) || request.Username.Length > 40
                || string.IsNullOrEmpty(request.Password) || request.Password.Length > 128) return null;
            return request;
        } catch { return null; }
        finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, then replaces or moves it into
    /// place, so the target is never left half-written. A leftover temp file is deleted, the
    /// plaintext XML buffer is always zeroed, and exceptions reach the caller.
    /// </summary>
    public static void Save(string endpoint, string username, string password) {
        byte[] plain = Wire.Xml(new LoginRequest { Username = username, Password = password });
        byte[] encrypted; string path, temp;
        try {
            encrypted = ProtectedData.Protect(plain, Entropy(endpoint), DataProtectionScope.CurrentUser);
            path = FilePath(endpoint);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temp, encrypted);
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        } finally { Array.Clear(plain, 0, plain.Length); }
    }

    /// <summary>
    /// Unlike Load, an invalid endpoint throws here.
    /// </summary>
    public static void Forget(string endpoint) {
        string path = FilePath(endpoint);
        if (File.Exists(path)) File.Delete(path);
    }
}

public class LoginArtwork : Control {
    Image logo;

    public LoginArtwork() {
        DoubleBuffered = true;
        Dock = DockStyle.Fill;
        // The image is copied into a new Bitmap, and the loaded one is disposed, so Image.FromFile
        // does not keep the asset file locked. A missing file simply leaves no logo.
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "tortatra-brand.png");
        if (File.Exists(path)) using (Image loaded = Image.FromFile(path)) logo = new Bitmap(loaded);
    }

    protected override void Dispose(bool disposing) { if (disposing && logo != null) logo.Dispose(); base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A gradient brush cannot be built on an empty rectangle, so tiny sizes draw nothing.
        if (Width < 2 || Height < 2) return;
        using (LinearGradientBrush ge = new LinearGradientBrush(ClientRectangle,
            Color.FromArgb(29, 34, 36), UI.Bg, 90)) graphics.FillRectangle(ge, ClientRectangle);
        // Diagonal lines every 7 px start at x = -Height, so their slanted span also covers the
        // lower-left corner.
        using (Pen pen = new Pen(Color.FromArgb(18, 255, 255, 255))) for (int x = -Height; x < Width; x += 7) graphics.DrawLine(pen, x, Height, x + Height, 0);
        // The logo is at most 145 px tall or a quarter of the height. For example, Height 400
        // gives 100, and the text block then starts at top = 166.
        int logoHeight = Math.Min(145, Height / 4);
        if (logo != null) graphics.DrawImage(logo, new Rectangle(18, 24, Width - 36, logoHeight));
        int top = logoHeight + 66;
        using (Font f = new Font("Segoe UI", 13, FontStyle.Bold | FontStyle.Italic))
            TextRenderer.DrawText(graphics, "/  FILE LIBRARY", f, new Point(28, top), UI.Muted);
        using (Font f = new Font("Segoe UI", Width < 350 ? 21 : 25, FontStyle.Bold | FontStyle.Italic))
            TextRenderer.DrawText(graphics, "TORTATRA\nCLIENT", f, new Rectangle(26, top + 35, Width - 40, 105), UI.Text,
                TextFormatFlags.Default);
        using (SolidBrush accent = new SolidBrush(UI.Accent)) {
            graphics.FillPolygon(accent, new Point[] { new Point(Width - 90, top + 150), new Point(Width - 65, top + 150),
                new Point(Width - 10, top + 77), new Point(Width - 10, top + 48) });
            graphics.FillRectangle(accent, 25, top + 151, Width - 45, 2);
            graphics.FillRectangle(accent, Width - 2, 20, 2, Height - 40);
        }
        string[] actions = new string[] { "↑   ส่งไฟล์เข้าประมวลผล", "↓   รับผลลัพธ์", "▤   บันทึก BIN" };
        // Each action row is 44 px high, spaced 58 px apart, starting 183 px below top.
        using (Font f = new Font("Segoe UI", 14)) for (int i = 0; i < actions.Length; i++)
            TextRenderer.DrawText(graphics, actions[i], f, new Rectangle(30, top + 183 + i * 58, Width - 45, 44), UI.Text,
                TextFormatFlags.VerticalCenter);
    }
}
}
