/*
 * Runs the admin app: it signs in through LoginDialog against the server named by TORTATRA_SERVER
 * or a built-in address, refuses accounts that are not super-admins, runs AdminWindow, and then
 * logs out.
 */
using System;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace TortaTra {
public static class AdminProgram {
    [STAThread]
    public static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // TORTATRA_SERVER, when set, names another server than the built-in address.
        using (LoginDialog login = new LoginDialog(Environment.GetEnvironmentVariable("TORTATRA_SERVER") ?? "https://files-server.example/")) {
            if (login.ShowDialog() != DialogResult.OK) return;
            if (!login.Result.IsSuperAdmin) {
                MessageBox.Show("บัญชีนี้ไม่มีสิทธิ์แอดมิน");
                Wire.Logout(login.Result);
                return;
            }
            // The finally block logs out even if the window throws. Its own exceptions are
            // swallowed, so a failed logout cannot hide the original error.
            try { Application.Run(new AdminWindow(login.Result)); }
            finally { try { Wire.Logout(login.Result); } catch { } }
        }
    }
}
}
