// STAND-IN for the maker's TORTATRA server, which this machine does not have. A console program
// that speaks what src/NetworkModels.cs's Wire sends and reads (XML bodies through XmlSerializer,
// the X- headers, errors as a non-2xx status with a plain text body) on http://localhost:8787/.
// Accounts, sessions and the history live in memory only; the first super admin and the admin key
// come from the command line. The ECU routes hand on to the project's own Mazda diesel tables,
// the only ECU tables the project holds; every other file gets the "not supported" error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TortaTra.StandIn
{
    /// <summary>A refusal sent back as an HTTP status with its message as the body.</summary>
    public sealed class Refusal : Exception { public readonly int Status; public Refusal(int status, string message) : base(message) { Status = status; } }

    public sealed class StandInServer : IDisposable
    {
        sealed class Account { public AccessUser User; public string PasswordSalt, PasswordHash, KeySalt, KeyHash; }
        sealed class Session { public string AccountId; public DateTime ExpiresUtc; }

        static readonly int[] Widths = { 1, 2, 2, 2, 2, 2 };
        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly List<Account> accounts = new List<Account>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly List<string> audit = new List<string>();
        readonly string adminSalt, adminHash;
        int revision;
        bool maintenance;

        public StandInServer(int port, string adminKey, string superAdmin, string superPassword)
        {
            if (string.IsNullOrEmpty(adminKey) || adminKey.Length < 32 || adminKey.Length > 256) throw new ArgumentException("admin key: 32 to 256 characters");
            if (string.IsNullOrWhiteSpace(superAdmin) || superAdmin.Length > 40) throw new ArgumentException("super admin: 1 to 40 characters");
            if (superPassword == null || superPassword.Length < 8 || superPassword.Length > 128) throw new ArgumentException("super admin password: 8 to 128 characters");
            adminSalt = Salt(); adminHash = KeyHash(adminKey, adminSalt);
            var admin = new Account { User = new AccessUser { Id = Guid.NewGuid().ToString("N"), Name = superAdmin, Username = superAdmin, IsSuperAdmin = true,
                MaxModels = AccessCatalog.Models.Length, Models = AccessCatalog.Models, Functions = AccessCatalog.Functions, ExpiresUtc = DateTime.UtcNow.AddYears(10) } };
            SetPassword(admin, superPassword);
            accounts.Add(admin);
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() => { while (listener.IsListening) { try { var c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(c)); } catch { } } }) { IsBackground = true }.Start();
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }

        static string Salt() { var b = new byte[16]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return Convert.ToBase64String(b); }
        static string KeyHash(string key, string salt) { return Wire.Hash(Encoding.UTF8.GetBytes(salt + "|" + key)); }
        static string PasswordHash(string password, string salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), Convert.FromBase64String(salt), 10000)) return Convert.ToBase64String(kdf.GetBytes(32));
        }
        static void SetPassword(Account a, string password) { a.PasswordSalt = Salt(); a.PasswordHash = PasswordHash(password, a.PasswordSalt); }
        static bool Active(AccessUser u) { return u.Enabled && (u.IsSuperAdmin || u.ExpiresUtc > DateTime.UtcNow); }
        static AccessUser Copy(AccessUser u)
        {
            return new AccessUser { Id = u.Id, Name = u.Name, Username = u.Username, IsSuperAdmin = u.IsSuperAdmin, Enabled = u.Enabled, MaxModels = u.MaxModels,
                Models = (string[])u.Models.Clone(), Functions = (string[])u.Functions.Clone(), ExpiresUtc = u.ExpiresUtc };
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request; var response = context.Response;
            try
            {
                string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimStart('/');
                byte[] reply;
                if (route == "POST v1/login") reply = Login(Wire.FromXml<LoginRequest>(Body(request, 65536)));
                else if (route == "POST v1/logout") reply = Logout(request);
                else if (route == "POST v1/manage") reply = Wire.Xml(Command(Wire.FromXml<AccessCommand>(Body(request, 1024 * 1024)), Manager(request)));
                else if (route == "POST v1/admin") reply = Wire.Xml(Command(Wire.FromXml<AccessCommand>(Body(request, 1024 * 1024)), AdminKey(request)));
                else if (route == "GET v1/account") reply = Wire.Xml(Copy(Client(request)));
                else if (route == "GET v1/access-check") { Grant(Client(request), request.Headers["X-Access-Model"], request.Headers["X-Access-Function"]); reply = new byte[0]; }
                else if (route == "GET v1/status") { Client(request); reply = Wire.Xml(new ServerStatus { ProfileCount = 1, SupportedEcus = new[] { "MAZDA" } }); }
                else if (route.StartsWith("POST v1/")) reply = Ecu(route.Substring(8), request, response);
                else throw new Refusal(404, "ไม่พบเส้นทางนี้บน Server");
                response.StatusCode = 200;
                response.ContentType = reply.Length > 0 && reply[0] == (byte)'<' ? "application/xml" : "application/octet-stream";
                response.ContentLength64 = reply.Length;
                response.OutputStream.Write(reply, 0, reply.Length);
            }
            catch (Exception error)
            {
                int status = error is Refusal ? ((Refusal)error).Status : error is InvalidDataException || error is InvalidOperationException ? 422 : 500;
                byte[] text = Encoding.UTF8.GetBytes(error.Message);
                try
                {
                    response.Headers.Remove("X-Result-Notice");
                    response.StatusCode = status; response.ContentType = "text/plain; charset=utf-8"; response.ContentLength64 = text.Length;
                    response.OutputStream.Write(text, 0, text.Length);
                }
                catch { }
            }
            finally { try { response.Close(); } catch { } }
        }

        static byte[] Body(HttpListenerRequest request, int maximum)
        {
            if (request.ContentLength64 > maximum) throw new Refusal(413, "ข้อมูลใหญ่เกินขนาดที่รองรับ");
            return Wire.ReadLimited(request.InputStream, maximum);
        }

        byte[] Login(LoginRequest login)
        {
            lock (gate)
            {
                var a = accounts.FirstOrDefault(x => x.PasswordHash != null && string.Equals(x.User.Username, (login.Username ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                if (a == null || login.Password == null || PasswordHash(login.Password, a.PasswordSalt) != a.PasswordHash) throw new Refusal(401, "ชื่อผู้ใช้หรือรหัสผ่านไม่ถูกต้อง");
                if (!Active(a.User)) throw new Refusal(403, "บัญชีนี้ถูกระงับหรือหมดอายุ");
                string token = ConnectionSettings.NewKey();
                var session = new Session { AccountId = a.User.Id, ExpiresUtc = DateTime.UtcNow.AddHours(12) };
                sessions[Wire.Hash(Encoding.UTF8.GetBytes(token))] = session;
                return Wire.Xml(new LoginReply { Token = token, ExpiresUtc = session.ExpiresUtc, User = Copy(a.User) });
            }
        }

        byte[] Logout(HttpListenerRequest request)
        {
            lock (gate)
                if (!sessions.Remove(Wire.Hash(Encoding.UTF8.GetBytes(request.Headers["X-Api-Key"] ?? "")))) throw new Refusal(401, "ไม่พบการเข้าสู่ระบบนี้");
            return new byte[0];
        }

        /// <summary>A client is a live session token or an issued key of an enabled, unexpired account.</summary>
        AccessUser Caller(HttpListenerRequest request)
        {
            string key = request.Headers["X-Api-Key"] ?? "";
            lock (gate)
            {
                Session s;
                Account a = null;
                if (sessions.TryGetValue(Wire.Hash(Encoding.UTF8.GetBytes(key)), out s) && s.ExpiresUtc > DateTime.UtcNow) a = accounts.FirstOrDefault(x => x.User.Id == s.AccountId);
                if (a == null) a = accounts.FirstOrDefault(x => x.KeyHash != null && KeyHash(key, x.KeySalt) == x.KeyHash);
                if (a == null) throw new Refusal(401, "คีย์หรือการเข้าสู่ระบบไม่ถูกต้อง");
                if (!Active(a.User)) throw new Refusal(403, "บัญชีนี้ถูกระงับหรือหมดอายุ");
                return a.User;
            }
        }

        AccessUser Client(HttpListenerRequest request)
        {
            var user = Caller(request);
            if (maintenance) throw new Refusal(503, "Server พักให้บริการชั่วคราว กรุณาลองใหม่ภายหลัง");
            return user;
        }

        string Manager(HttpListenerRequest request)
        {
            var user = Caller(request);
            if (!user.IsSuperAdmin) throw new Refusal(403, "บัญชีนี้ไม่มีสิทธิ์แอดมิน");
            return user.Username;
        }

        string AdminKey(HttpListenerRequest request)
        {
            if (KeyHash(request.Headers["X-Api-Key"] ?? "", adminSalt) != adminHash) throw new Refusal(403, "คีย์ Admin ไม่ถูกต้อง");
            return "admin key";
        }

        static void Grant(AccessUser user, string model, string function)
        {
            if (!user.Models.Contains(model) || !user.Functions.Contains(function)) throw new Refusal(403, "บัญชีนี้ไม่มีสิทธิ์ใช้ " + model + " / " + function);
        }

        AccessReply Command(AccessCommand cmd, string actor)
        {
            lock (gate)
            {
                string issued = null;
                if (cmd.Action != "list")
                {
                    if (cmd.Revision < revision) throw new Refusal(409, "ข้อมูลบน Server เปลี่ยนแล้ว (Revision " + revision + ") กรุณารีเฟรชก่อนแก้ไข");
                    Account a = cmd.Action == "maintenance" || cmd.Action == "save" && string.IsNullOrEmpty(cmd.Id) ? null
                        : accounts.FirstOrDefault(x => x.User.Id == cmd.Id);
                    string target;
                    switch (cmd.Action)
                    {
                        case "save":
                            var u = cmd.User;
                            if (u == null || string.IsNullOrWhiteSpace(u.Name)) throw new Refusal(400, "กรุณาระบุชื่อผู้ใช้ / ร้านค้า");
                            if (u.Models == null || u.Functions == null || u.MaxModels < 1 || u.MaxModels > AccessCatalog.Models.Length) throw new Refusal(400, "จำนวนรุ่นสูงสุดไม่ถูกต้อง");
                            if (u.Models.Any(m => !AccessCatalog.Models.Contains(m)) || u.Functions.Any(f => !AccessCatalog.Functions.Contains(f))) throw new Refusal(400, "พบรุ่นหรือฟังก์ชันที่ไม่รู้จัก");
                            if (u.Models.Distinct().Count() > u.MaxModels) throw new Refusal(400, "เลือกรุ่นเกินจำนวนที่จำกัด (" + u.MaxModels + ")");
                            if (a == null && !string.IsNullOrEmpty(cmd.Id)) throw new Refusal(404, "ไม่พบบัญชีนี้");
                            if (a == null)
                            {
                                a = new Account { User = new AccessUser { Id = Guid.NewGuid().ToString("N") } };
                                issued = ConnectionSettings.NewKey(); a.KeySalt = Salt(); a.KeyHash = KeyHash(issued, a.KeySalt);
                                accounts.Add(a);
                            }
                            a.User.Name = u.Name.Trim(); a.User.Enabled = u.Enabled; a.User.MaxModels = u.MaxModels; a.User.ExpiresUtc = u.ExpiresUtc;
                            a.User.Models = u.Models.Distinct().ToArray(); a.User.Functions = u.Functions.Distinct().ToArray();
                            target = a.User.Name + (issued != null ? " (บัญชีใหม่)" : "");
                            break;
                        case "credentials":
                            if (a == null) throw new Refusal(404, "ไม่พบบัญชีนี้");
                            string name = (cmd.Username ?? "").Trim();
                            if (name.Length == 0 || name.Length > 40) throw new Refusal(400, "Username ต้องมี 1–40 ตัว");
                            if (accounts.Any(x => x != a && string.Equals(x.User.Username, name, StringComparison.OrdinalIgnoreCase))) throw new Refusal(409, "Username นี้มีผู้ใช้แล้ว");
                            if (cmd.Password == null || cmd.Password.Length < 8 || cmd.Password.Length > 128) throw new Refusal(400, "Password ต้องมี 8–128 ตัว");
                            a.User.Username = name; SetPassword(a, cmd.Password);
                            target = a.User.Name + " → " + name;
                            break;
                        case "delete":
                            if (a == null) throw new Refusal(404, "ไม่พบบัญชีนี้");
                            accounts.Remove(a);
                            foreach (var k in sessions.Where(x => x.Value.AccountId == a.User.Id).Select(x => x.Key).ToArray()) sessions.Remove(k);
                            target = a.User.Name;
                            break;
                        case "maintenance":
                            maintenance = cmd.Maintenance;
                            target = maintenance ? "เปิด" : "ปิด";
                            break;
                        default: throw new Refusal(400, "ไม่รู้จักคำสั่ง " + cmd.Action);
                    }
                    revision++;
                    audit.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC • " + actor + " • " + cmd.Action + " • " + target + " • Revision " + revision);
                }
                return new AccessReply { Users = accounts.Select(x => Copy(x.User)).ToArray(), Audit = audit.ToArray(), IssuedKey = issued, Revision = revision, Maintenance = maintenance };
            }
        }

        byte[] Ecu(string route, HttpListenerRequest request, HttpListenerResponse response)
        {
            var user = Client(request);
            byte[] data = Body(request, Wire.MaxBytes);
            string hash = Wire.Hash(data);
            if (request.Headers["X-Original-SHA256"] != hash) throw new Refusal(400, "SHA-256 ไม่ตรงกับไฟล์ที่ส่ง");
            if (route != "identify" && route != "dtc-list" && route != "dtc-process" && route != "process-selection" && route != "process-mazda-module10") throw new Refusal(422, "รุ่นนี้ยังไม่รองรับบน Server นี้");
            MazdaDieselMatch match = MazdaDieselS55W.Find(data);
            if (match == null) throw new Refusal(422, "ไฟล์นี้ยังไม่รองรับ: ไม่พบตาราง Mazda ดีเซลที่รู้จัก");
            if (route == "identify")
                return Wire.Xml(new IdentificationResult { Family = "MAZDA", EcuId = match.Software, OriginalHash = hash, EngineModel = MazdaDieselS55W.ModuleName,
                    Message = "MAZDA • " + match.Software + " • ตาราง DTC " + match.Rows + " แถว", MetadataMessage = MazdaDieselS55W.Note });
            if (route != "process-mazda-module10" && request.Headers["X-Dtc-Family"] != null && request.Headers["X-Dtc-Family"] != "MAZDA") throw new Refusal(422, "รุ่นนี้ยังไม่รองรับบน Server นี้");
            var references = MazdaDieselOriginals.Find(data, match);
            if (route == "dtc-list")
            {
                Grant(user, "MAZDA", user.Functions.Contains("DTC_OFF") ? "DTC_OFF" : "DTC_ON");
                var entries = match.Codes.Distinct().Select(code => Entry(data, match, references, code)).ToArray();
                return Wire.Xml(new DtcCatalog { Family = "MAZDA", OriginalHash = hash, Actions = new[] { "CAT", "O2", "EGR", "ALL", "DPF" }, Entries = entries,
                    ReferenceName = references.Length > 0 ? references[0].Software : match.Software + " (ไม่มีออริอ้างอิงที่ตรงกัน)" });
            }
            ProcessResult result;
            if (route == "process-mazda-module10")
            {
                string group = request.Headers["X-Mazda-System"] ?? "ALL";
                Grant(user, "MAZDA", group == "EGR" || group == "DPF" || group == MazdaRemapProcessor.Action ? group : "DTC_OFF");
                result = group == MazdaRemapProcessor.Action ? MazdaRemapProcessor.Process(data) : MazdaDieselS55W.Process(data, group);
                if (string.IsNullOrEmpty(result.Notice)) result.Notice = MazdaDieselS55W.ModuleName + " • ปิด " + group + " แล้ว";
            }
            else
            {
                bool dtc = route == "dtc-process";
                string[] actions = dtc ? new string[0] : Split(request.Headers["X-Selected-Actions"]);
                int[] on = dtc ? (request.Headers["X-Dtc-Action"] == "ON" ? Codes(request.Headers["X-Dtc-Codes"]) : new int[0]) : Codes(request.Headers["X-Selected-On"]);
                int[] off = dtc ? (request.Headers["X-Dtc-Action"] == "ON" ? new int[0] : Codes(request.Headers["X-Dtc-Codes"])) : Codes(request.Headers["X-Selected-Off"]);
                if (off.Length + actions.Length > 0) Grant(user, "MAZDA", "DTC_OFF");
                if (on.Length > 0) Grant(user, "MAZDA", "DTC_ON");
                byte[] output = (byte[])data.Clone();
                int rows = 0;
                for (int row = 0; row < match.Rows; row++)
                {
                    int code = match.Codes[row];
                    if (off.Contains(code) || actions.Any(a => MazdaSystemGroups.Includes(a, code))) { for (int t = 0; t < 6; t++) Array.Clear(output, match.Starts[t] + row * Widths[t], Widths[t]); rows++; }
                    else if (on.Contains(code)) { MazdaDieselOriginals.Restore(output, references, match, row); rows++; }
                }
                foreach (int code in on.Concat(off)) if (!match.Codes.Contains(code)) throw new Refusal(422, "ไม่พบรหัส " + code.ToString("X4") + " ในตารางของไฟล์นี้");
                // Checked with the input's code column, as MazdaDieselS55W.Process checks its output.
                byte[] check = (byte[])output.Clone(); Array.Copy(data, match.Starts[5], check, match.Starts[5], match.Rows * Widths[5]);
                if (MazdaDieselS55W.Find(check) == null) throw new InvalidDataException("ตรวจขอบเขตตารางหลังแก้ไม่ผ่าน");
                result = new ProcessResult { Bytes = output, Ecu = match.Software, Notice = "ON " + on.Length + " / OFF " + off.Length + " รหัส" + (actions.Length > 0 ? " • " + string.Join(", ", actions) + " OFF" : "") + " • แก้ " + rows + " แถว" };
            }
            response.Headers["X-Ecu"] = result.Ecu;
            response.Headers["X-Original-SHA256"] = hash;
            response.Headers["X-Target-SHA256"] = Wire.Hash(result.Bytes);
            response.Headers["X-Result-Notice"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Notice));
            return result.Bytes;
        }

        /// <summary>A row is off when all its bytes are zero, on when it still holds its code, and unknown otherwise.</summary>
        static DtcEntry Entry(byte[] data, MazdaDieselMatch match, MazdaDieselOriginals.Reference[] references, int code)
        {
            var rows = Enumerable.Range(0, match.Rows).Where(r => match.Codes[r] == code).ToArray();
            var entry = new DtcEntry { Code = code, Rows = rows.Length, CanDisable = true, ReferenceRows = string.Join(", ", rows),
                CanRestore = references.Length > 0 && MazdaDieselOriginals.CanRestore(references, match, code),
                SystemThai = new[] { "CAT", "O2", "EGR", "DPF" }.FirstOrDefault(g => MazdaSystemGroups.Includes(g, code)) };
            foreach (int row in rows)
            {
                bool zero = Enumerable.Range(0, 6).All(t => Enumerable.Range(0, Widths[t]).All(b => data[match.Starts[t] + row * Widths[t] + b] == 0));
                int stored = data[match.Starts[5] + row * 2] * 256 + data[match.Starts[5] + row * 2 + 1];
                if (zero) entry.OffRows++; else if (stored == code) entry.ActiveRows++; else entry.UnknownRows++;
            }
            if (entry.SystemThai != null) entry.DescriptionThai = "ระบบ " + entry.SystemThai;
            return entry;
        }

        static string[] Split(string header) { return (header ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray(); }

        static int[] Codes(string header)
        {
            try { return Split(header).Select(x => Convert.ToInt32(x, 16)).ToArray(); }
            catch (FormatException) { throw new Refusal(400, "รหัส DTC ไม่ถูกต้อง"); }
        }
    }

    public static class Program
    {
        /// <summary>
        /// Options: --port 8787, --admin-key KEY (32 to 256 characters, for v1/admin),
        /// --super-admin NAME and --super-password PASSWORD (the first super admin).
        /// </summary>
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            string value;
            int port = options.TryGetValue("--port", out value) ? int.Parse(value) : 8787;
            try
            {
                using (var server = new StandInServer(port, options.TryGetValue("--admin-key", out value) ? value : null,
                    options.TryGetValue("--super-admin", out value) ? value : null, options.TryGetValue("--super-password", out value) ? value : null))
                {
                    server.Start();
                    Console.WriteLine("TORTATRA server stand-in on http://localhost:" + port + "/");
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            catch (ArgumentException error)
            {
                Console.Error.WriteLine(error.Message + "\nusage: mono TortaTra.ServerStandIn.exe --admin-key KEY --super-admin NAME --super-password PASSWORD [--port 8787]");
                return 2;
            }
            return 0;
        }
    }
}
