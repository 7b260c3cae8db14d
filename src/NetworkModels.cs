/*
 * Client side of the server protocol: ConnectionSettings holds and checks the server URL and key,
 * and Wire turns each call into one HttpWebRequest built by Request and read through Response.
 * Data calls send BIN bytes with their SHA-256 in a header, then compare the hashes and lengths
 * the server echoes before returning. Replies are XML, capped by ReadLimited and parsed by
 * FromXml, or for processing calls raw bytes plus metadata headers. Request first calls Validate,
 * which rewrites Url, and rejects non-HTTPS URLs that are not loopback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TortaTra
{
    public class ConnectionSettings
    {
        public string Url = "http://localhost:8787/";
        public string ApiKey = "";

        /// <summary>
        /// XmlIgnore keeps these session flags out of the saved settings file, so a reloaded file
        /// always starts with both false; Admin picks its route from SessionLogin.
        /// </summary>
        [XmlIgnore] public bool SessionLogin;
        [XmlIgnore] public bool IsSuperAdmin;

        public static ConnectionSettings Load(string path)
        {
            // Parsing goes through Wire.FromXml, so the same DTD ban and size cap apply to the
            // settings file.
            return Wire.FromXml<ConnectionSettings>(File.ReadAllBytes(path));
        }

        public void Save(string path)
        {
            // Validate runs before writing, so an invalid URL or key throws and leaves the
            // existing file untouched, and the stored Url is the normalized form.
            Validate();
            File.WriteAllBytes(path, Wire.Xml(this));
        }

        public void Validate()
        {
            Uri uri;
            if (!Uri.TryCreate(Url, UriKind.Absolute, out uri) ||
                (uri.Scheme != "http" && uri.Scheme != "https") ||
                uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidDataException("ระบุ URL Server เช่น http://localhost:8787/");
            // The key must be 32 to 256 characters with no CR or LF, because it is copied verbatim
            // into the X-Api-Key header.
            if (string.IsNullOrWhiteSpace(ApiKey) || ApiKey.Length < 32 || ApiKey.Length > 256 || ApiKey.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new InvalidDataException("คีย์เชื่อมต่อไม่ถูกต้อง");
            Url = uri.GetLeftPart(UriPartial.Authority) + "/";
        }

        public static string NewKey()
        {
            // 32 random bytes encode to a 44-character Base64 string, which fits the 32 to 256
            // range Validate enforces.
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
    }

    public class ServerStatus
    {
        public string Name = "TORTATRA SERVER";
        /// <summary>
        /// Status throws unless the server reports protocol 1.
        /// </summary>
        public int Protocol = 1;
        public int ProfileCount;
        public bool AutoTableDetection;
        public string[] SupportedEcus;
    }

    public class IdentificationResult
    {
        public string Family;
        public string EcuId;
        public string OriginalHash;
        public string Message;
        public string EngineModel;
        public string MetadataMessage;
    }

    public class DtcEntry
    {
        public int Code;
        public int Rows;
        public int ActiveRows;
        public int OffRows;
        public int UnknownRows;
        public int InferredRows;
        public bool CanDisable = true;
        public bool CanRestore;
        public string SystemThai;
        public string DescriptionThai;
        public string DescriptionScope;
        public string SourceUrl;
        public string OriginalEnglish;
        public string ReferenceRows;
        /// <summary>
        /// Checks run in order: a negative code is unidentifiable; only unknown rows with no active
        /// or off rows means found but unconfirmed; any active row gives "partly off" when off rows
        /// also exist, else "still on"; otherwise "off". Example: ActiveRows 2, OffRows 1 gives
        /// partly off.
        /// </summary>
        public string Status { get { return Code < 0 ? "ระบุไม่ได้" : UnknownRows > 0 && ActiveRows == 0 && OffRows == 0 ? "พบรหัส / ยังไม่ยืนยันสถานะ" : ActiveRows != 0 ? (OffRows > 0 ? "ปิดบางแถว" : "ยังเปิด") : "ปิดแล้ว"; } }
        /// <summary>
        /// The top two bits pick the OBD-II letter, the next two give the digit and the low 12 bits
        /// print as three hex digits. Example: 0x0301 gives 'P', 0 and "301", so "P0301".
        /// </summary>
        public override string ToString() { return (Code < 0 ? "????" : "PCBU"[Code >> 14].ToString() + ((Code >> 12) & 3).ToString() + (Code & 0xFFF).ToString("X3")) + " [" + Status + "]   (" + Rows + " รายการ)" + (string.IsNullOrEmpty(SystemThai) ? "" : "   " + SystemThai + " • " + DescriptionThai); }
    }

    public class DtcCatalog
    {
        public string Family;
        public int CurrentVmax;
        public string[] Actions = new string[0];
        public string OriginalHash;
        public string ReferenceName;
        public DtcEntry[] Entries;
    }

    public class ProcessResult
    {
        public byte[] Bytes;
        public string Notice;
        public string Ecu;
        public string OriginalHash;
        public string TargetHash;
    }

    public static class Wire
    {
        /// <summary>
        /// 16 MiB limit shared by upload size checks, processed-file downloads and SharedInput's
        /// default read limit.
        /// </summary>
        public const int MaxBytes = 16 * 1024 * 1024;

        static Wire()
        {
            // The static constructor runs before any Wire member is used and ORs TLS 1.2 into the
            // process-wide protocol set, keeping protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public static string Hash(byte[] b)
        {
            // Lowercase hex SHA-256, 64 characters; the server's echoed hashes are compared with
            // ordinal string equality, so they must match this exact form.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] Xml<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static T FromXml<T>(byte[] bytes)
        {
            // A document with a DTD, or over 1,048,576 characters, throws instead of being parsed,
            // and external resources are never resolved.
            using (MemoryStream stream = new MemoryStream(bytes))
            using (XmlReader xml = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1024 * 1024 }))
                return (T)new XmlSerializer(typeof(T)).Deserialize(xml);
        }

        public static byte[] ReadLimited(Stream input, int maximum)
        {
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[32768];
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check runs before each write, so exactly maximum bytes are accepted and
                    // one more throws. Example: with 65536, two full 32768-byte reads pass and any
                    // further byte throws.
                    if (output.Length + count > maximum) throw new InvalidDataException("ข้อมูลใหญ่เกินขนาดที่รองรับ");
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }

        public static HttpWebRequest Request(ConnectionSettings settings, string route, string method)
        {
            settings.Validate();
            SecureAccessUrl(settings);
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(settings.Url + route);
            r.Method = method;
            r.Headers["X-Api-Key"] = settings.ApiKey;
            // Redirects are not followed and no proxy is used, so the key header is sent only to
            // the validated host; each request uses its own connection with 60-second timeouts.
            r.AllowAutoRedirect = false;
            r.Proxy = null;
            r.Timeout = 60000;
            r.ReadWriteTimeout = 60000;
            r.KeepAlive = false;
            return r;
        }

        public static void SecureAccessUrl(ConnectionSettings settings)
        {
            Uri uri = new Uri(settings.Url);
            // Loopback hosts may use plain http; any other host must use https or every call fails
            // here.
            if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) throw new InvalidDataException("ระบบ User / Admin ต้องใช้ HTTPS เมื่อเชื่อมต่อผ่านเครือข่าย");
        }

        public static LoginReply Login(string url, string username, string password)
        {
            // Validate needs a 32 to 256 character key, so one of exactly 32 is supplied; the
            // X-Api-Key header Request adds is then removed and only the XML username and password
            // body is sent.
            ConnectionSettings settings = new ConnectionSettings { Url = url, ApiKey = new string('x', 32) };
            var request = Request(settings, "v1/login", "POST");
            request.Headers.Remove("X-Api-Key");
            byte[] body = Xml(new LoginRequest { Username = username, Password = password });
            request.ContentType = "application/xml";
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (HttpWebResponse response = Response(request))
                return Wire.FromXml<LoginReply>(Wire.ReadLimited(response.GetResponseStream(), 65536));
        }

        public static void Logout(ConnectionSettings settings)
        {
            var request = Request(settings, "v1/logout", "POST");
            request.ContentLength = 0;
            using (Response(request)) { }
        }

        public static AccessReply Admin(ConnectionSettings settings, AccessCommand cmd)
        {
            SecureAccessUrl(settings);
            // Session logins go to the manage route and key-based connections to the admin route;
            // both post the same AccessCommand XML.
            var r = Request(settings, settings.SessionLogin ? "v1/manage" : "v1/admin", "POST");
            byte[] body = Xml(cmd);
            r.ContentType = "application/xml";
            r.ContentLength = body.Length;
            using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
            using (HttpWebResponse x = Response(r)) return Wire.FromXml<AccessReply>(Wire.ReadLimited(x.GetResponseStream(), 1024 * 1024));
        }

        public static AccessUser Account(ConnectionSettings settings)
        {
            using (HttpWebResponse response = Response(Request(settings, "v1/account", "GET")))
                return Wire.FromXml<AccessUser>(Wire.ReadLimited(response.GetResponseStream(), 65536));
        }

        /// <summary>
        /// Returns nothing: a denied check surfaces only as the IOException Response raises from
        /// the server's error status.
        /// </summary>
        public static void CheckAccess(ConnectionSettings settings, string model, string function)
        {
            var request = Request(settings, "v1/access-check", "GET");
            request.Headers["X-Access-Model"] = model;
            request.Headers["X-Access-Function"] = function;
            using (Response(request)) { }
        }

        /// <summary>
        /// Every call reads its reply through here. A WebException with an HTTP reply becomes
        /// IOException "Server &lt;code&gt;: &lt;body&gt;" from at most 8192 body bytes; a longer
        /// body makes ReadLimited throw InvalidDataException instead. Failures with no reply, such
        /// as timeouts, become a generic IOException wrapping the original.
        /// </summary>
        private static HttpWebResponse Response(HttpWebRequest request)
        {
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException error)
            {
                HttpWebResponse bad = error.Response as HttpWebResponse;
                if (bad != null)
                {
                    using (bad)
                    {
                        string detail = Encoding.UTF8.GetString(Wire.ReadLimited(bad.GetResponseStream(), 8192));
                        throw new IOException("Server " + (int)bad.StatusCode + ": " + detail);
                    }
                }
                throw new IOException("เชื่อมต่อ Server ไม่สำเร็จ ตรวจว่าเปิด Server แล้ว และ URL / เครือข่ายถูกต้อง", error);
            }
        }

        public static IdentificationResult Identify(ConnectionSettings settings, byte[] original)
        {
            // Empty or over-16 MiB files are refused before any network traffic.
            if (original.Length == 0 || original.Length > MaxBytes) throw new InvalidDataException("ขนาดไฟล์ไม่รองรับ");
            var request = Request(settings, "v1/identify", "POST");
            request.ContentType = "application/octet-stream";
            request.ContentLength = original.Length;
            request.Headers["X-Original-SHA256"] = Hash(original);
            using (Stream input = request.GetRequestStream()) input.Write(original, 0, original.Length);
            using (HttpWebResponse response = Response(request))
            {
                var result = Wire.FromXml<IdentificationResult>(Wire.ReadLimited(response.GetResponseStream(), 65536));
                // The reply must echo the SHA-256 of the exact bytes sent, so a result meant for
                // another upload is rejected.
                if (result.OriginalHash != Hash(original)) throw new InvalidDataException("ผลตรวจรุ่นไม่ตรงกับไฟล์");
                return result;
            }
        }

        public static DtcCatalog DtcList(ConnectionSettings settings, byte[] data)
        {
            var request = Request(settings, "v1/dtc-list", "POST");
            request.ContentType = "application/octet-stream";
            request.ContentLength = data.Length;
            request.Headers["X-Original-SHA256"] = Hash(data);
            using (Stream input = request.GetRequestStream()) input.Write(data, 0, data.Length);
            using (HttpWebResponse response = Response(request))
            {
                var result = Wire.FromXml<DtcCatalog>(Wire.ReadLimited(response.GetResponseStream(), 1024 * 1024));
                // Same echo check as Identify; the catalog reply may be up to 1 MiB.
                if (result.OriginalHash != Hash(data)) throw new InvalidDataException("รายการไม่ตรงกับไฟล์");
                return result;
            }
        }

        public static ProcessResult BatchProcess(ConnectionSettings settings, byte[] data, string family, string[] actions, int[] on, int[] off)
        {
            var request = Request(settings, "v1/process-selection", "POST");
            request.ContentType = "application/octet-stream";
            request.ContentLength = data.Length;
            request.Headers["X-Original-SHA256"] = Hash(data);
            request.Headers["X-Dtc-Family"] = family;
            request.Headers["X-Selected-Actions"] = string.Join(",", actions);
            // Codes go as four uppercase hex digits joined by commas, e.g. {0x0301, 0x1234} gives
            // "0301,1234"; an empty array sends an empty header.
            request.Headers["X-Selected-On"] = string.Join(",", Array.ConvertAll(on, c => c.ToString("X4")));
            request.Headers["X-Selected-Off"] = string.Join(",", Array.ConvertAll(off, c => c.ToString("X4")));
            using (Stream input = request.GetRequestStream()) input.Write(data, 0, data.Length);
            using (HttpWebResponse response = Response(request))
            {
                byte[] output = Wire.ReadLimited(response.GetResponseStream(), MaxBytes);
                // A missing X-Result-Notice header decodes as an empty string, because "" is valid
                // Base64 for zero bytes.
                ProcessResult result = new ProcessResult { Bytes = output, Ecu = response.Headers["X-Ecu"], OriginalHash = response.Headers["X-Original-SHA256"], TargetHash = response.Headers["X-Target-SHA256"], Notice = Encoding.UTF8.GetString(Convert.FromBase64String(response.Headers["X-Result-Notice"] ?? "")) };
                // Output must be the same length as the input and both echoed hashes must match
                // the bytes actually sent and received.
                if (output.Length != data.Length || result.OriginalHash != Hash(data) || result.TargetHash != Hash(output)) throw new InvalidDataException("ผลลัพธ์ไม่ตรงกับคำสั่งรวม");
                return result;
            }
        }

        public static ProcessResult DtcProcess(ConnectionSettings settings, byte[] data, string family, int[] codes, bool enable = false)
        {
            var request = Request(settings, "v1/dtc-process", "POST");
            request.ContentType = "application/octet-stream";
            request.ContentLength = data.Length;
            request.Headers["X-Original-SHA256"] = Hash(data);
            request.Headers["X-Dtc-Family"] = family;
            // The same endpoint enables codes for "ON" and disables them for "OFF", which is the
            // default.
            request.Headers["X-Dtc-Action"] = enable ? "ON" : "OFF";
            request.Headers["X-Dtc-Codes"] = string.Join(",", Array.ConvertAll(codes, c => c.ToString("X4")));
            using (Stream input = request.GetRequestStream()) input.Write(data, 0, data.Length);
            using (HttpWebResponse response = Response(request))
            {
                byte[] output = Wire.ReadLimited(response.GetResponseStream(), MaxBytes);
                ProcessResult result = new ProcessResult { Bytes = output, Notice = Encoding.UTF8.GetString(Convert.FromBase64String(response.Headers["X-Result-Notice"] ?? "")), Ecu = response.Headers["X-Ecu"], OriginalHash = response.Headers["X-Original-SHA256"], TargetHash = response.Headers["X-Target-SHA256"] };
                if (output.Length != data.Length || result.OriginalHash != Hash(data) || result.TargetHash != Hash(output)) throw new InvalidDataException("ผลลัพธ์ไม่ตรงกับไฟล์");
                return result;
            }
        }

        public static ServerStatus Status(ConnectionSettings settings)
        {
            using (HttpWebResponse response = Response(Request(settings, "v1/status", "GET")))
            {
                // Rejects any status other than 200 that reaches here without Response throwing.
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Server ตอบกลับไม่ถูกต้อง");
                ServerStatus status = Wire.FromXml<ServerStatus>(Wire.ReadLimited(response.GetResponseStream(), 65536));
                if (status.Protocol != 1) throw new IOException("เวอร์ชัน Server ไม่รองรับ");
                return status;
            }
        }

        public static ProcessResult Process(ConnectionSettings settings, byte[] original)
        {
            // With no family given, the "U2-U5 1.9" route is used.
            return Process(settings, original, "U2-U5 1.9");
        }

        public static ProcessResult Process(ConnectionSettings settings, byte[] original, string family, string mazdaSystem = "ALL")
        {
            // Unknown families are refused before any request. Each listed family maps to its own
            // route, and "U2-U5 1.9" takes the plain v1/process route; MAZDA also sends the
            // X-Mazda-System header from MazdaSystemGroups.ValidateAction.
            bool supported = family == "MAZDA" || family == "MITSUBISHI-DENSO-157" || family == "U1" || family == "U2-U5 1.9" || family == "4JJ3" || family == "6UZ1" || family == "4HK1";
            if (!supported) throw new InvalidDataException("รุ่นนี้ยังไม่รองรับ");
            if (original.Length == 0 || original.Length > MaxBytes) throw new InvalidDataException("รองรับ BIN ขนาดไม่เกิน 16 MB");
            var request = Request(settings, family == "MAZDA" ? "v1/process-mazda-module10" : family == "MITSUBISHI-DENSO-157" ? "v1/process-mitsubishi" : family == "4HK1" ? "v1/process-4hk1" : family == "6UZ1" ? "v1/process-6uz1" : family == "4JJ3" ? "v1/process-4jj3" : family == "U1" ? "v1/process-u1" : "v1/process", "POST");
            if (family == "MAZDA") {
                request.Headers["X-Mazda-System"] = MazdaSystemGroups.ValidateAction(mazdaSystem);
            }
            request.ContentType = "application/octet-stream";
            request.ContentLength = original.Length;
            request.Headers["X-Original-SHA256"] = Hash(original);
            using (Stream input = request.GetRequestStream()) input.Write(original, 0, original.Length);
            using (HttpWebResponse response = Response(request))
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Server ตอบกลับไม่ถูกต้อง");
                byte[] tuned = Wire.ReadLimited(response.GetResponseStream(), MaxBytes);
                ProcessResult result = new ProcessResult
                {
                    Bytes = tuned,
                    Notice = Encoding.UTF8.GetString(Convert.FromBase64String(response.Headers["X-Result-Notice"] ?? "")),
                    Ecu = response.Headers["X-Ecu"],
                    OriginalHash = response.Headers["X-Original-SHA256"],
                    TargetHash = response.Headers["X-Target-SHA256"]
                };
                // Unlike the DTC calls, a blank X-Ecu header also fails the check, along with any
                // length or hash mismatch.
                if (tuned.Length != original.Length ||
                    result.OriginalHash != Hash(original) ||
                    result.TargetHash != Hash(tuned) ||
                    string.IsNullOrWhiteSpace(result.Ecu))
                    throw new InvalidDataException("ตรวจสอบไฟล์ที่ Server ส่งกลับไม่ผ่าน");
                return result;
            }
        }
    }
}
