// STAND-IN for the enrolment portal, the update server and the CA's AIA/OCSP/CRL endpoints
// (servers the client talks to; they can't be had here). Written from the client code
// (Download/PortalClient.cs, AutoUpdate.cs, DownloadDscForm.cs, Certificate/CertificateValidator.cs).
// Not product code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalStandIn
{
    /// <summary>
    /// One in-process server for tests and tries by hand.
    ///
    ///   var s = new StandInServer(dataFile, stateDir, StandInServer.LoadTlsCertificate());
    ///   s.Start(0, 0);                  // 0 = a free port; then s.HttpsPort / s.HttpPort
    ///   ... s.PortalBaseUrl  = https://ekyc.vendor.example:&lt;HttpsPort&gt;   (PortalClient, PortalBaseUrl)
    ///   ... s.UpdateCheckUrl = &lt;PortalBaseUrl&gt;/utility/update.json      (UpdateCheckUrl)
    ///   ... s.CaBaseUrl      = http://localhost:&lt;HttpPort&gt;              (/ca.cer, /ocsp, /ca.crl)
    ///   s.Dispose();                    // stops both listeners
    ///
    /// Members for tests:
    ///   CaCertificate                  the CA (self-signed root; admit it with Utils.SetAllowCA(CaCertificate.Thumbprint),
    ///                                  trust it by putting it into CurrentUser\Root)
    ///   Issue(csr, IssueOptions)       certificate from a PKCS#10 (PEM, bare base64) or Issue(byte[] der, …); call after Start
    ///                                  (the AIA/OCSP/CRL-DP URLs carry HttpPort). IssueOptions: NotBefore, NotAfter,
    ///                                  Encryption (key usages), DocumentSigning (EKUs), Email (SAN)
    ///   IssuePfx(subjectDn, pw, opts)  new RSA key + certificate as a 3DES PKCS#12 (loads under Mono)
    ///   Revoke(serialHex)              OCSP answers "revoked" and the CRL lists it (kept in &lt;state&gt;/revoked.txt)
    ///   LastOtp(applicationId)         the OTP last sent (also in &lt;state&gt;/otp-&lt;applicationId&gt;.txt), null when none
    ///   MinVersion ("2.0.0")           a client (X-ZenraTro-Client: ZenraTro-Utility/x.y.z) older than this gets 426 UPGRADE_REQUIRED
    ///   UpdateVersion ("2.3.0")        version in update.json (the client is 2.2.0)
    ///   GetCertificatePostAllowed      false: POST /get-certificate answers 405 with an HTML body (the client then uses GET)
    ///   OtpCooldownSeconds (30)        send-otp/re-send-otp within this time → 429 with retry_after
    ///
    /// Data file: JSON, an array of applications or {"applications":[…]}. Each: "id", "passphrase" and any enrolment
    /// fields (type, class, certification_class, common_name, city, state, postal_code, email, validity, token_type,
    /// is_authoriser, cert_downloaded, optional "eligible" (default true)); all but id/passphrase come back as
    /// response.data of the OTP verify. Read on every request. Sample: stubs/Portal/portal-standin-applications.json.
    ///
    /// Portal (HTTPS; every route but /utility/* needs X-ZenraTro-Timestamp/-Nonce/-Signature and a timestamp within
    /// 5 minutes (unix seconds/milliseconds or ISO 8601), else 403 CLIENT_NOT_AUTHORISED; the HMAC is not checked —
    /// no client key is held here). A session cookie carries the CSRF token and the verified application.
    ///   GET  /download-dsc-new                 page with &lt;meta name="csrf-token"&gt; and MIN_ZENRATRO_VERSION
    ///   POST /download-dsc-new/send-otp        {applicationId, passphrase}: OTP; 429 retry_after; 422 PASSPHRASE_INVALID;
    ///        /download-dsc-new/re-send-otp     PASSPHRASE_NOT_SET; 423 PASSPHRASE_LOCKED after 5 wrong; 404 APPLICATION_NOT_FOUND
    ///   POST /download-dsc-new                 {applicationId, passphrase: sha256 hex, OTP}: {success, data:{eligible}, response:{data}};
    ///                                          422 OTP_INVALID / OTP_EXPIRED
    ///   POST /download-dsc-new/status          {applicationId, passphrase: sha256 hex}: type, certification_class, token_type,
    ///                                          cert_downloaded, is_authoriser, revoked, signing/encryption {required, issued};
    ///                                          403 "Please verify your application first." without a verified session
    ///   POST (form) or GET (query) /get-certificate  application, passphrase, csr (base64 DER), certificateType
    ///                                          (Signing|Encryption), validity (years), san: {success:true, cert (base64 DER),
    ///                                          certChain (base64 DER of the CA certificate)}; 409 ALREADY_ISSUED the second
    ///                                          time; 422 INVALID_CERTIFICATE_TYPE / INVALID_CSR
    ///   any portal route: 426 {error_code:UPGRADE_REQUIRED, min_version, download_url} when the client is older than MinVersion;
    ///   419 when the CSRF header does not match the session
    ///   GET  /utility/update.json             {version, url, sha256, notes, mandatory:false} (no headers needed)
    ///   GET  /utility/ZenraTro-Utility-&lt;v&gt;-Setup.exe   the installer: an UNSIGNED file (the client must refuse it)
    /// CA (plain HTTP): GET /ca.cer (DER), POST /ocsp (application/ocsp-request → application/ocsp-response), GET /ca.crl (DER).
    /// </summary>
    public class StandInServer : IDisposable
    {
        public const string PortalHost = "ekyc.vendor.example";
        /// <summary>Folder of setup-tls.sh's files: $PORTAL_STANDIN_DIR or /var/tmp/portal-standin.</summary>
        public static string TlsDir => Environment.GetEnvironmentVariable("PORTAL_STANDIN_DIR") ?? "/var/tmp/portal-standin";
        public const string TlsPassword = "standin";

        /// <summary>The TLS certificate for ekyc.vendor.example made by setup-tls.sh (TlsDir/tls.pfx).</summary>
        public static X509Certificate2 LoadTlsCertificate()
        {
            return new X509Certificate2(Path.Combine(TlsDir, "tls.pfx"), TlsPassword, X509KeyStorageFlags.Exportable);
        }

        private readonly string _dataFile, _stateDir;
        private readonly X509Certificate2 _tls;
        private readonly StandInCa _ca;
        private TcpListener _https, _http;
        private volatile bool _running;
        private readonly object _lock = new object();

        public int HttpsPort { get; private set; }
        public int HttpPort { get; private set; }
        public string PortalBaseUrl => "https://" + PortalHost + ":" + HttpsPort;
        public string UpdateCheckUrl => PortalBaseUrl + "/utility/update.json";
        public string CaBaseUrl => "http://localhost:" + HttpPort;
        public X509Certificate2 CaCertificate { get; }
        public string MinVersion { get; set; } = "2.0.0";
        public string UpdateVersion { get; set; } = "2.3.0";
        public bool GetCertificatePostAllowed { get; set; } = true;
        public int OtpCooldownSeconds { get; set; } = 30;
        /// <summary>Called with each log line (the CLI prints them).</summary>
        public Action<string> Log = s => { };

        private class Session { public string Csrf; public string VerifiedApp; }
        private class Otp { public string Code; public DateTime Sent; }
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, Otp> _otps = new Dictionary<string, Otp>();
        private readonly Dictionary<string, int> _badPass = new Dictionary<string, int>();
        // application + "|" + certificateType → serial (hex) of the certificate issued
        private readonly Dictionary<string, string> _issued = new Dictionary<string, string>();

        public StandInServer(string dataFile, string stateDir, X509Certificate2 tlsCertificate)
        {
            _dataFile = dataFile;
            _stateDir = stateDir;
            _tls = tlsCertificate;
            Directory.CreateDirectory(stateDir);
            _ca = new StandInCa(stateDir);
            CaCertificate = new X509Certificate2(_ca.Cert.GetEncoded());
        }

        public void Start(int httpsPort, int httpPort)
        {
            _running = true;
            _https = new TcpListener(IPAddress.Loopback, httpsPort);
            _https.Start();
            HttpsPort = ((IPEndPoint)_https.LocalEndpoint).Port;
            _http = new TcpListener(IPAddress.Loopback, httpPort);
            _http.Start();
            HttpPort = ((IPEndPoint)_http.LocalEndpoint).Port;
            new Thread(() => AcceptLoop(_https, true)) { IsBackground = true }.Start();
            new Thread(() => AcceptLoop(_http, false)) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _running = false;
            try { _https?.Stop(); } catch { }
            try { _http?.Stop(); } catch { }
        }

        public X509Certificate2 Issue(string csr, IssueOptions options = null)
        {
            return new X509Certificate2(_ca.Issue(StandInCa.ParseCsr(csr), options, CaBaseUrl).GetEncoded());
        }

        public X509Certificate2 Issue(byte[] csrDer, IssueOptions options = null)
        {
            return Issue(Convert.ToBase64String(csrDer), options);
        }

        public byte[] IssuePfx(string subjectDn, string password, IssueOptions options = null)
        {
            return _ca.IssuePfx(subjectDn, password, options, CaBaseUrl);
        }

        public void Revoke(string serialHex) { _ca.Revoke(serialHex); }

        public string LastOtp(string applicationId)
        {
            lock (_lock) return _otps.TryGetValue(applicationId, out var o) ? o.Code : null;
        }

        // ---------------- HTTP plumbing ----------------

        private class Request
        {
            public string Method, Path, Query = "";
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];
            public string Header(string n) { return Headers.TryGetValue(n, out var v) ? v : null; }
            public string Text => Encoding.UTF8.GetString(Body);
        }

        private class Response
        {
            public int Status = 200;
            public string ContentType = "application/json";
            public byte[] Body = new byte[0];
            public List<string> Headers = new List<string>();
            public static Response Json(int status, object o)
            {
                return new Response { Status = status, Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o)) };
            }
        }

        private void AcceptLoop(TcpListener l, bool tls)
        {
            while (_running)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { if (!_running) return; continue; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c, tls));
            }
        }

        private void Serve(TcpClient c, bool tls)
        {
            using (c)
            {
                try
                {
                    c.ReceiveTimeout = c.SendTimeout = 30000;
                    Stream s = c.GetStream();
                    if (tls)
                    {
                        var ssl = new SslStream(s, false);
                        ssl.AuthenticateAsServer(_tls, false, SslProtocols.Tls12, false);
                        s = ssl;
                    }
                    using (s)
                    {
                        var req = ReadRequest(s);
                        if (req == null) return;
                        Response resp;
                        try { resp = tls ? Portal(req) : Ca(req); }
                        catch (Exception ex) { Log("error: " + ex); resp = Response.Json(500, new { success = false, message = ex.Message }); }
                        Log(req.Method + " " + req.Path + " -> " + resp.Status);
                        var head = new StringBuilder();
                        head.Append("HTTP/1.1 ").Append(resp.Status).Append(' ').Append(Reason(resp.Status)).Append("\r\n");
                        head.Append("Content-Type: ").Append(resp.ContentType).Append("\r\n");
                        head.Append("Content-Length: ").Append(resp.Body.Length).Append("\r\n");
                        foreach (var h in resp.Headers) head.Append(h).Append("\r\n");
                        head.Append("Connection: close\r\n\r\n");
                        var hb = Encoding.ASCII.GetBytes(head.ToString());
                        s.Write(hb, 0, hb.Length);
                        s.Write(resp.Body, 0, resp.Body.Length);
                        s.Flush();
                    }
                }
                catch (Exception ex) { Log("connection: " + ex.Message); }
            }
        }

        private static string ReadLine(Stream s)
        {
            var b = new List<byte>();
            int x;
            while ((x = s.ReadByte()) >= 0)
            {
                if (x == '\n') break;
                if (x != '\r') b.Add((byte)x);
                if (b.Count > 65536) throw new InvalidDataException("line too long");
            }
            if (x < 0 && b.Count == 0) return null;
            return Encoding.ASCII.GetString(b.ToArray());
        }

        private static byte[] ReadExact(Stream s, int n)
        {
            var buf = new byte[n];
            int off = 0;
            while (off < n)
            {
                int r = s.Read(buf, off, n - off);
                if (r <= 0) throw new EndOfStreamException();
                off += r;
            }
            return buf;
        }

        private static Request ReadRequest(Stream s)
        {
            string first = ReadLine(s);
            if (string.IsNullOrEmpty(first)) return null;
            var p = first.Split(' ');
            var req = new Request { Method = p[0].ToUpperInvariant() };
            string target = p.Length > 1 ? p[1] : "/";
            int q = target.IndexOf('?');
            req.Path = q < 0 ? target : target.Substring(0, q);
            if (q >= 0) req.Query = target.Substring(q + 1);
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(s)))
            {
                int i = line.IndexOf(':');
                if (i > 0) req.Headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            if ((req.Header("Expect") ?? "").Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                s.Write(cont, 0, cont.Length);
                s.Flush();
            }
            if ((req.Header("Transfer-Encoding") ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var body = new MemoryStream();
                while (true)
                {
                    int n = Convert.ToInt32((ReadLine(s) ?? "0").Split(';')[0].Trim(), 16);
                    if (n == 0) { while (!string.IsNullOrEmpty(ReadLine(s))) { } break; }
                    var chunk = ReadExact(s, n);
                    body.Write(chunk, 0, n);
                    ReadLine(s);
                }
                req.Body = body.ToArray();
            }
            else if (int.TryParse(req.Header("Content-Length"), out int len) && len > 0)
                req.Body = ReadExact(s, len);
            return req;
        }

        private static string Reason(int code)
        {
            switch (code)
            {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 409: return "Conflict";
                case 419: return "Page Expired";
                case 422: return "Unprocessable Entity";
                case 423: return "Locked";
                case 426: return "Upgrade Required";
                case 429: return "Too Many Requests";
                default: return code >= 500 ? "Server Error" : "Status";
            }
        }

        private static Dictionary<string, string> ParseForm(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (var pair in (s ?? "").Split('&'))
            {
                if (pair.Length == 0) continue;
                int i = pair.IndexOf('=');
                string k = i < 0 ? pair : pair.Substring(0, i), v = i < 0 ? "" : pair.Substring(i + 1);
                d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }

        // ---------------- CA endpoints (plain HTTP) ----------------

        private Response Ca(Request r)
        {
            if (r.Method == "GET" && r.Path == "/ca.cer")
                return new Response { ContentType = "application/pkix-cert", Body = _ca.Cert.GetEncoded() };
            if (r.Method == "GET" && r.Path == "/ca.crl")
                return new Response { ContentType = "application/pkix-crl", Body = _ca.Crl() };
            if (r.Method == "POST" && r.Path == "/ocsp")
                return new Response { ContentType = "application/ocsp-response", Body = _ca.Ocsp(r.Body) };
            return new Response { Status = 404, ContentType = "text/plain", Body = Encoding.ASCII.GetBytes("not found") };
        }

        // ---------------- Portal + update server (HTTPS) ----------------

        private string InstallerName => "ZenraTro-Utility-" + UpdateVersion + "-Setup.exe";

        private byte[] Installer()
        {
            return Encoding.ASCII.GetBytes("MZ stand-in installer for ZenraTro-Utility " + UpdateVersion
                + " (unsigned: carries no Authenticode signature)\n");
        }

        private static string Sha256Hex(byte[] b)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        private Response Portal(Request r)
        {
            string host = r.Header("Host") ?? (PortalHost + ":" + HttpsPort);
            if (r.Method == "GET" && r.Path == "/utility/update.json")
                return Response.Json(200, new
                {
                    version = UpdateVersion,
                    url = "https://" + host + "/utility/" + InstallerName,
                    sha256 = Sha256Hex(Installer()),
                    notes = "Stand-in release " + UpdateVersion + ".",
                    mandatory = false
                });
            if (r.Method == "GET" && r.Path == "/utility/" + InstallerName)
                return new Response { ContentType = "application/octet-stream", Body = Installer() };

            bool known = r.Path == "/download-dsc-new" || r.Path == "/download-dsc-new/send-otp" || r.Path == "/download-dsc-new/re-send-otp"
                || r.Path == "/download-dsc-new/status" || r.Path == "/get-certificate";
            if (!known)
                return new Response { Status = 404, ContentType = "text/html", Body = Encoding.ASCII.GetBytes("<html><body>Not Found</body></html>") };

            // the three client headers and a fresh timestamp (no client key here, so no HMAC check)
            string ts = r.Header("X-ZenraTro-Timestamp"), nonce = r.Header("X-ZenraTro-Nonce"), sig = r.Header("X-ZenraTro-Signature");
            if (string.IsNullOrEmpty(ts) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(sig))
                return Response.Json(403, new { success = false, error_code = "CLIENT_NOT_AUTHORISED", message = "This client is not authorised." });
            DateTime? when = ParseTimestamp(ts);
            if (when == null || Math.Abs((DateTime.UtcNow - when.Value).TotalSeconds) > 300)
                return Response.Json(403, new { success = false, error_code = "CLIENT_NOT_AUTHORISED", message = "The request timestamp is not current." });

            string client = r.Header("X-ZenraTro-Client") ?? "";
            string clientVersion = client.Contains("/") ? client.Substring(client.LastIndexOf('/') + 1) : "0";
            if (CompareVersion(clientVersion, MinVersion) < 0)
                return Response.Json(426, new
                {
                    success = false, error_code = "UPGRADE_REQUIRED", min_version = MinVersion,
                    download_url = "https://" + host + "/utility/" + InstallerName,
                    message = "ZenraTro Utility " + MinVersion + " or later is required."
                });

            var resp = new Response();
            Session session = null;
            lock (_lock)
            {
                string sid = Cookie(r, "portal_session");
                if (sid != null) _sessions.TryGetValue(sid, out session);
                if (session == null)
                {
                    sid = RandomHex(16);
                    session = new Session { Csrf = RandomHex(20) };
                    _sessions[sid] = session;
                    resp.Headers.Add("Set-Cookie: portal_session=" + sid + "; path=/; secure; httponly");
                }
            }

            if (r.Method == "GET" && r.Path == "/download-dsc-new")
            {
                resp.ContentType = "text/html; charset=utf-8";
                resp.Body = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\">"
                    + "<meta name=\"csrf-token\" content=\"" + session.Csrf + "\">"
                    + "<title>Download DSC (stand-in portal)</title>"
                    + "<script>window.MIN_ZENRATRO_VERSION = \"" + MinVersion + "\";</script></head>"
                    + "<body><h1>Download DSC</h1></body></html>");
                return resp;
            }

            Response answer;
            if (r.Path == "/get-certificate")
            {
                if (r.Method == "POST" && !GetCertificatePostAllowed)
                    answer = new Response { Status = 405, ContentType = "text/html", Body = Encoding.ASCII.GetBytes("<html><body>405 Method Not Allowed</body></html>") };
                else if (r.Method == "POST" && r.Header("X-CSRF-TOKEN") != session.Csrf)
                    answer = Response.Json(419, new { message = "CSRF token mismatch." });
                else if (r.Method == "POST" || r.Method == "GET")
                    answer = GetCertificate(session, ParseForm(r.Method == "POST" ? r.Text : r.Query));
                else
                    answer = Response.Json(405, new { success = false, message = "Method not allowed." });
            }
            else if (r.Method != "POST")
                answer = Response.Json(405, new { success = false, message = "Method not allowed." });
            else if (r.Header("X-CSRF-TOKEN") != session.Csrf)
                answer = Response.Json(419, new { message = "CSRF token mismatch." });
            else
            {
                JObject body;
                try { body = JObject.Parse(r.Text); }
                catch { body = new JObject(); }
                switch (r.Path)
                {
                    case "/download-dsc-new/send-otp":
                    case "/download-dsc-new/re-send-otp": answer = SendOtp(body); break;
                    case "/download-dsc-new/status": answer = Status(session, body); break;
                    default: answer = Verify(session, body); break;
                }
            }
            answer.Headers.AddRange(resp.Headers);
            return answer;
        }

        private static DateTime? ParseTimestamp(string ts)
        {
            if (long.TryParse(ts, out long n))
                return n > 100000000000L ? DateTimeOffset.FromUnixTimeMilliseconds(n).UtcDateTime : DateTimeOffset.FromUnixTimeSeconds(n).UtcDateTime;
            if (DateTimeOffset.TryParse(ts, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var d))
                return d.UtcDateTime;
            return null;
        }

        private static int CompareVersion(string a, string b)
        {
            return new Version(a).CompareTo(new Version(b));
        }

        private static string Cookie(Request r, string name)
        {
            foreach (var part in (r.Header("Cookie") ?? "").Split(';'))
            {
                var kv = part.Trim().Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0] == name) return kv[1];
            }
            return null;
        }

        private static string RandomHex(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        private JObject FindApp(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var root = JToken.Parse(File.ReadAllText(_dataFile));
            var list = root is JArray ? (JArray)root : (JArray)root["applications"];
            return list.OfType<JObject>().FirstOrDefault(a => (string)a["id"] == id);
        }

        private static string Sha256Hex(string s) { return Sha256Hex(Encoding.UTF8.GetBytes(s ?? "")); }

        private static Response NotFound()
        {
            return Response.Json(404, new { success = false, error_code = "APPLICATION_NOT_FOUND", message = "No application with this ID was found." });
        }

        private Response SendOtp(JObject b)
        {
            string id = (string)b["applicationId"];
            var app = FindApp(id);
            if (app == null) return NotFound();
            string pass = (string)app["passphrase"] ?? "";
            lock (_lock)
            {
                _badPass.TryGetValue(id, out int bad);
                if (bad >= 5)
                    return Response.Json(423, new { success = false, error_code = "PASSPHRASE_LOCKED", message = "Too many wrong passphrases. The application is locked." });
                if (pass.Length == 0)
                    return Response.Json(422, new { success = false, error_code = "PASSPHRASE_NOT_SET", message = "No passphrase has been set for this application." });
                if ((string)b["passphrase"] != pass)
                {
                    _badPass[id] = bad + 1;
                    return Response.Json(422, new { success = false, error_code = "PASSPHRASE_INVALID", message = "The passphrase is incorrect." });
                }
                _badPass[id] = 0;
                if (_otps.TryGetValue(id, out var last))
                {
                    int wait = OtpCooldownSeconds - (int)(DateTime.UtcNow - last.Sent).TotalSeconds;
                    if (wait > 0)
                    {
                        var t = Response.Json(429, new { success = false, error_code = "OTP_THROTTLED", message = "An OTP was sent recently. Please wait.", retry_after = wait });
                        t.Headers.Add("Retry-After: " + wait);
                        return t;
                    }
                }
                string code = (RandomNumber() % 1000000).ToString("D6");
                _otps[id] = new Otp { Code = code, Sent = DateTime.UtcNow };
                File.WriteAllText(Path.Combine(_stateDir, "otp-" + SafeName(id) + ".txt"), code + "\n");
                Log("OTP for " + id + ": " + code);
            }
            return Response.Json(200, new { success = true, message = "An OTP has been sent to your registered mobile number." });
        }

        private static uint RandomNumber()
        {
            var b = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToUInt32(b, 0);
        }

        private static string SafeName(string id)
        {
            return new string(id.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray());
        }

        private Response Verify(Session session, JObject b)
        {
            string id = (string)b["applicationId"];
            var app = FindApp(id);
            if (app == null) return NotFound();
            if (!string.Equals((string)b["passphrase"], Sha256Hex((string)app["passphrase"]), StringComparison.OrdinalIgnoreCase))
                return Response.Json(422, new { success = false, error_code = "PASSPHRASE_INVALID", message = "The passphrase is incorrect." });
            lock (_lock)
            {
                if (!_otps.TryGetValue(id, out var otp) || otp.Code == null || otp.Code != (string)b["OTP"])
                    return Response.Json(422, new { success = false, error_code = "OTP_INVALID", message = "The OTP you entered is incorrect." });
                if ((DateTime.UtcNow - otp.Sent).TotalMinutes > 10)
                    return Response.Json(422, new { success = false, error_code = "OTP_EXPIRED", message = "The OTP has expired. Please request a new one." });
                otp.Code = null;                       // one use
                session.VerifiedApp = id;
            }
            var data = (JObject)app.DeepClone();
            data.Remove("passphrase");
            data.Remove("eligible");
            data.Remove("id");
            data["application_id"] = id;
            if (IssuedAll(id, app))
                data["cert_downloaded"] = "1";
            return Response.Json(200, new JObject
            {
                ["success"] = true,
                ["message"] = "OTP verified.",
                ["data"] = new JObject { ["eligible"] = app["eligible"] ?? true },
                ["response"] = new JObject { ["data"] = data }
            });
        }

        private static bool Required(JObject app, string certType)
        {
            string type = (string)app["type"] ?? "", cls = (string)app["certification_class"] ?? "";
            if (certType == "Signing") return type == "Signature" || type == "Both" || cls.Contains("DocSigner") || cls == "admin";
            return type == "Encryption" || type == "Both";
        }

        private bool IssuedAll(string id, JObject app)
        {
            lock (_lock)
            {
                bool any = false;
                foreach (var t in new[] { "Signing", "Encryption" })
                {
                    if (!Required(app, t)) continue;
                    any = true;
                    if (!_issued.ContainsKey(id + "|" + t)) return false;
                }
                return any;
            }
        }

        private Response Status(Session session, JObject b)
        {
            string id = (string)b["applicationId"];
            var app = FindApp(id);
            if (app == null) return NotFound();
            if (session.VerifiedApp != id)
                return Response.Json(403, new { success = false, message = "Please verify your application first." });
            if (!string.Equals((string)b["passphrase"], Sha256Hex((string)app["passphrase"]), StringComparison.OrdinalIgnoreCase))
                return Response.Json(422, new { success = false, error_code = "PASSPHRASE_INVALID", message = "The passphrase is incorrect." });
            var revoked = _ca.Revoked();
            bool isRevoked, sIssued, eIssued;
            lock (_lock)
            {
                sIssued = _issued.TryGetValue(id + "|Signing", out var s1);
                eIssued = _issued.TryGetValue(id + "|Encryption", out var s2);
                isRevoked = new[] { s1, s2 }.Any(s => s != null && revoked.ContainsKey(new Org.BouncyCastle.Math.BigInteger(s, 16)));
            }
            return Response.Json(200, new
            {
                success = true,
                message = "",
                type = (string)app["type"] ?? "",
                certification_class = (string)app["certification_class"] ?? "",
                token_type = (string)app["token_type"] ?? "",
                cert_downloaded = IssuedAll(id, app) ? "1" : ((string)app["cert_downloaded"] ?? "0"),
                is_authoriser = (string)app["is_authoriser"] ?? "0",
                revoked = isRevoked,
                signing = new { required = Required(app, "Signing"), issued = sIssued },
                encryption = new { required = Required(app, "Encryption"), issued = eIssued }
            });
        }

        private Response GetCertificate(Session session, Dictionary<string, string> p)
        {
            string V(string k) => p.TryGetValue(k, out var v) ? v : null;
            string id = V("application") ?? V("application_id");
            var app = FindApp(id);
            if (app == null) return NotFound();
            if (V("passphrase") != (string)app["passphrase"])
                return Response.Json(422, new { success = false, error_code = "PASSPHRASE_INVALID", message = "The passphrase is incorrect." });
            if (session.VerifiedApp != id)
                return Response.Json(403, new { success = false, message = "Please verify your application first." });
            string type = V("certificateType") ?? V("certificate_type") ?? V("type");
            if (type != "Signing" && type != "Encryption")
                return Response.Json(422, new { success = false, error_code = "INVALID_CERTIFICATE_TYPE", message = "Invalid certificate type." });
            Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest csr;
            try { csr = StandInCa.ParseCsr(V("csr")); }
            catch (Exception ex) { return Response.Json(422, new { success = false, error_code = "INVALID_CSR", message = "The CSR is not valid: " + ex.Message }); }
            lock (_lock)
            {
                if (_issued.ContainsKey(id + "|" + type))
                    return Response.Json(409, new { success = false, error_code = "ALREADY_ISSUED", message = "This " + type + " certificate was already issued and cannot be downloaded again." });
                int years = int.TryParse(V("validity") ?? (string)app["validity"], out int y) && y > 0 ? y : 1;
                var now = DateTime.UtcNow.AddMinutes(-5);
                var cert = _ca.Issue(csr, new IssueOptions
                {
                    NotBefore = now, NotAfter = now.AddYears(years), Encryption = type == "Encryption",
                    Email = string.IsNullOrEmpty(V("san")) ? (string)app["email"] : V("san")
                }, CaBaseUrl);
                _issued[id + "|" + type] = cert.SerialNumber.ToString(16).ToUpperInvariant();
                Log("issued " + type + " for " + id + ": serial " + _issued[id + "|" + type]);
                return Response.Json(200, new
                {
                    success = true, message = "Certificate issued.", reissued = false,
                    cert = Convert.ToBase64String(cert.GetEncoded()),
                    certChain = Convert.ToBase64String(_ca.Cert.GetEncoded())
                });
            }
        }
    }
}
