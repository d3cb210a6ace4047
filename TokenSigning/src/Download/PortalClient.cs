using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TokenSigningEnv.Common;

namespace TokenSigning.Download
{
    /// <summary>
    /// HTTP client for the portal flow: status -> send-otp -> verify -> get-certificate.
    /// </summary>
    public class PortalClient
    {
        /// <summary>Full diagnostic from the most recent ZenraTro page load (shown on failure).</summary>
        public static string LastDiagnostic = "";

        /// <summary>Minimum ZenraTro version advertised by the portal page, or "".</summary>
        public static string PageMinVersion = "";

        /// <summary>The portal refused this client as too old (HTTP 426).</summary>
        public class UpgradeRequiredException : Exception
        {
            public string MinVersion;
            public string DownloadUrl;
            public UpgradeRequiredException(string msg, string min, string url) : base(msg) { MinVersion = min; DownloadUrl = url; }
        }

        /// <summary>Dotted numeric compare; returns -1/0/1.</summary>
        public static int CompareVersion(string a, string b)
        {
            // A null version counts as "0". A part that is not a number parses as 0, and a missing
            // trailing part also counts as 0. So "2.2" equals "2.2.0", and "2.10" vs "2.9" returns
            // 1 because 10 > 9.
            var pa = (a ?? "0").Split('.');
            var pb = (b ?? "0").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                // The first differing part decides, so later parts are never looked at.
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// The gate fires on either signal: HTTP 426, or an error_code of UPGRADE_REQUIRED under
        /// any status. j may be null, as it is when the 426 body was not JSON. In that case min and
        /// url are "" and the default message is used.
        /// </summary>
        static void ThrowIfUpgradeRequired(HttpResponseMessage resp, JObject j)
        {
            bool gate = resp.StatusCode == HttpStatusCode.UpgradeRequired
                        || (j != null && j.Value<string>("error_code") == "UPGRADE_REQUIRED");
            if (!gate) return;
            string min = j != null ? (j.Value<string>("min_version") ?? "") : "";
            string url = j != null ? (j.Value<string>("download_url") ?? "") : "";
            string msg = j != null ? j.Value<string>("message") : null;
            throw new UpgradeRequiredException(string.IsNullOrEmpty(msg)
                ? "A newer ZenraTro Utility is required (" + min + ")." : msg, min, url);
        }
        private readonly string _base;
        private readonly string _page;
        // One shared HttpClient, created once in the ctor and reused for every call.
        private readonly HttpClient _http;
        private readonly CookieContainer _cookies = new CookieContainer();
        private string _csrf;          // token from the portal page (X-CSRF-TOKEN)
        private string _csrfFromCookie; // XSRF-TOKEN cookie fallback (sent as X-XSRF-TOKEN)
        // Whether the portal accepts POST on get-certificate (null = not yet known).
        private static bool? _postSupported;

        /// <summary>
        /// Create the session-bound HTTP client. The portal address must pass the outbound
        /// origin policy; otherwise the configured address is refused.
        /// </summary>
        public PortalClient(string baseUrl)
        {
            string b = (baseUrl ?? "").Trim().TrimEnd('/');
            if (b.EndsWith("/download-dsc-new", StringComparison.OrdinalIgnoreCase))
                b = b.Substring(0, b.Length - "/download-dsc-new".Length);
            _base = b;
            _page = _base + "/download-dsc-new";
            // The check runs before the HttpClient is created, so a refused address never leads to
            // a request.
            if (!TokenSigning.Common.OriginPolicy.IsAllowedOutboundUrl(_page))
                throw new InvalidOperationException(
                    "Portal address '" + baseUrl + "' is not a ZenraTro host. The configured PortalBaseUrl has been refused.");

            // Host-guarded client sharing this instance's cookie container, so the session
            // cookie is carried across all calls.
            _http = TokenSigning.Common.ZenraTroHostGuard.Create(TimeSpan.FromSeconds(180), _cookies);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(TSConstant.UserAgent());
            _http.DefaultRequestHeaders.Add("X-ZenraTro-Client", "ZenraTro-Utility/2.2.0");
            _http.DefaultRequestHeaders.Add("Accept-Language", "en-IN,en;q=0.9");
        }

        // ── client request signing ──
        /// <summary>Set the three X-ZenraTro-* headers on a request. bodyText = the exact
        /// body string about to be sent ("" for GET). Removes any stale
        /// values so a retried request always has fresh headers. See ClientSigner.</summary>
        static void SignRequest(HttpRequestMessage req, string bodyText)
        {
            // The signature covers method, absolute path and body text. Query strings are not in
            // AbsolutePath. Any change to the body after this call would make the signature stale.
            var h = ClientSigner.Sign(req.Method.Method, req.RequestUri.AbsolutePath, bodyText);
            // Remove before Add, because Add on an existing header appends a second value instead
            // of replacing it.
            req.Headers.Remove("X-ZenraTro-Timestamp");   req.Headers.Add("X-ZenraTro-Timestamp", h.timestamp);
            req.Headers.Remove("X-ZenraTro-Nonce");       req.Headers.Add("X-ZenraTro-Nonce", h.nonce);
            req.Headers.Remove("X-ZenraTro-Signature");   req.Headers.Add("X-ZenraTro-Signature", h.signature);
        }

        /// <summary>Unwrap nested exceptions to the real cause.</summary>
        static Exception Root(Exception ex)
        {
            var r = ex;
            while (r.InnerException != null) r = r.InnerException;
            // The innermost message comes first, and the outer message is appended only when it
            // differs. The original exception is kept as the inner exception.
            return new Exception(r.Message + (ex.Message != r.Message ? " (" + ex.Message + ")" : ""), ex);
        }

        // ---------------- Session bootstrap ----------------

        public async Task InitAsync()
        {
            try
            {
                await InitCoreAsync();
            }
            catch (UpgradeRequiredException) { throw; }             // let caller catch + auto-update
            catch (InvalidOperationException) { throw; }            // host guard violations already have a clear message
            catch (HttpRequestException hre) { throw Root(hre); }   // report the real cause
            catch (TaskCanceledException) { throw new Exception("The portal did not respond in time (timeout)."); }
        }

        async Task InitCoreAsync()
        {
            var req = new HttpRequestMessage(HttpMethod.Get, _page);
            SignRequest(req, "");                                  // GET: empty body hash
            req.Headers.Accept.ParseAdd("text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
            var pageResp = await _http.SendAsync(req);
            // The 426 check runs before the IsSuccessStatusCode branch so that an upgrade demand
            // is not turned into a generic failure. If the body is not JSON, uj stays null and the
            // status alone still triggers the throw.
            if (pageResp.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                JObject uj = null;
                try { uj = JObject.Parse(await pageResp.Content.ReadAsStringAsync()); } catch {}
                ThrowIfUpgradeRequired(pageResp, uj);
            }
            if (!pageResp.IsSuccessStatusCode)
            {
                var sb = new StringBuilder();
                sb.Append("portal page GET -> ").Append((int)pageResp.StatusCode).Append(" ").Append(pageResp.ReasonPhrase);
                // Only cf-* and Server headers are copied into the diagnostic.
                foreach (var h in pageResp.Headers)
                    if (h.Key.StartsWith("cf-", StringComparison.OrdinalIgnoreCase) || h.Key.Equals("Server", StringComparison.OrdinalIgnoreCase))
                        sb.Append(" | ").Append(h.Key).Append(": ").Append(string.Join(",", h.Value));
                string body = "";
                try { body = await pageResp.Content.ReadAsStringAsync(); } catch {}
                sb.Append(" | body: ").Append(Trunc(body));
                LastDiagnostic = sb.ToString();
                if (pageResp.StatusCode == HttpStatusCode.Forbidden)
                    throw new Exception("The portal (or its firewall) refused this application (403). " +
                        (body.IndexOf("cloudflare", StringComparison.OrdinalIgnoreCase) >= 0 ? "Blocked by Cloudflare. " : "") +
                        "Details were written to the log.");
            }
            // Failures other than 403 (and 426) reach this line with LastDiagnostic already filled
            // in.
            pageResp.EnsureSuccessStatusCode();
            string html = await pageResp.Content.ReadAsStringAsync();

            // Portal also advertises MIN_ZENRATRO_VERSION in the page head — gate before any API calls.
            Match mv = Regex.Match(html, @"MIN_ZENRATRO_VERSION\s*=\s*[""']([0-9]+(?:\.[0-9]+)+)[""']");
            if (mv.Success)
            {
                PageMinVersion = mv.Groups[1].Value;
                // TSConstant.VERSION must stay in step with the X-ZenraTro-Client header set in the
                // constructor.
                if (CompareVersion(TSConstant.VERSION, PageMinVersion) < 0)
                    throw new UpgradeRequiredException("ZenraTro Utility " + PageMinVersion + " or later is required. Please update and try again.", PageMinVersion, _page);
            }

            _csrf = ExtractCsrf(html);
            if (_csrf == null)
            {
                // Laravel sets an XSRF-TOKEN cookie (URL-encoded). X-XSRF-TOKEN accepts it as a fallback.
                foreach (System.Net.Cookie c in _cookies.GetCookies(new Uri(_base)))
                    if (c.Name == "XSRF-TOKEN") { _csrfFromCookie = Uri.UnescapeDataString(c.Value); break; }
                if (_csrfFromCookie == null)
                {
                    LastDiagnostic = "page loaded (" + html.Length + " chars) but no csrf-token meta/_token input/XSRF cookie found. head: " + Trunc(html);
                    throw new Exception("Could not obtain CSRF token from the portal page.");
                }
            }
        }

        // ---------------- Portal calls ----------------

        async Task<JObject> PostJsonAsync(string path, object body)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, _base + path);
            AddCsrf(req);
            req.Headers.Add("X-Requested-With", "XMLHttpRequest");
            req.Headers.Accept.ParseAdd("application/json");
            // Sign the exact JSON string that is sent as the body.
            string jsonForBody = JsonConvert.SerializeObject(body);
            req.Content = new StringContent(jsonForBody, Encoding.UTF8, "application/json");
            SignRequest(req, jsonForBody);
            var resp = await _http.SendAsync(req);
            string text = await resp.Content.ReadAsStringAsync();
            JObject j;
            // A non-JSON reply throws here, before the upgrade and 419 checks run. Those checks
            // only see parsed bodies.
            try { j = JObject.Parse(text); }
            catch { throw new Exception("Unexpected portal response (" + (int)resp.StatusCode + "): " + Trunc(text)); }
            ThrowIfUpgradeRequired(resp, j);
            ThrowIfClientRejected(resp, j);
            // 419 = session/CSRF expired, not an OTP problem.
            if (resp.StatusCode == (HttpStatusCode)419)
                throw new Exception("Session expired. Please restart the download.");
            return j;
        }

        /// <summary>403 + CLIENT_NOT_AUTHORISED => show the portal message and hint the host clock is off.</summary>
        static void ThrowIfClientRejected(HttpResponseMessage resp, JObject j)
        {
            // j must be non-null. Every caller passes a parsed object, or an empty JObject in
            // GetStatusAsync.
            if (resp.StatusCode == HttpStatusCode.Forbidden &&
                j.Value<string>("error_code") == "CLIENT_NOT_AUTHORISED")
                throw new Exception((j.Value<string>("message") ?? "This client is not authorised.")
                    + " (check the PC clock and the utility installation)");
        }

        public class StatusResult
        {
            public bool success;
            public string message;
            public int httpStatus;
            // Application data (only populated on success)
            public string type, certificationClass, tokenType;
            public string certDownloaded, isAuthoriser;       // flags as sent by the portal
            public bool revoked;
            public bool signingRequired, signingIssued, encryptionRequired, encryptionIssued;
            /// <summary>Backend says the verified session is gone (403 "verify your application") — re-verify.</summary>
            public bool sessionLost;
        }

        /// <summary>
        /// Check application status and whether the certificate is issued.
        /// POST /download-dsc-new/status. A 404/405 reply means the endpoint is not
        /// available; the result then has success=false and an empty message.
        /// </summary>
        public async Task<StatusResult> GetStatusAsync(string applicationId, string passphrase, string isAuthoriser)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, _page + "/status");
            AddCsrf(req);
            req.Headers.Add("X-Requested-With", "XMLHttpRequest");
            req.Headers.Accept.ParseAdd("application/json");
            // Sign the exact JSON string that is sent as the body.
            string jsonForBody = JsonConvert.SerializeObject(new {
                applicationId = applicationId,
                passphrase = Sha256Hex(passphrase),
                isAuthoriser = string.IsNullOrEmpty(isAuthoriser) ? "0" : isAuthoriser
            });
            req.Content = new StringContent(jsonForBody, Encoding.UTF8, "application/json");
            SignRequest(req, jsonForBody);
            var resp = await _http.SendAsync(req);
            string text = await resp.Content.ReadAsStringAsync();
            JObject j;
            // An unparseable body becomes an empty object, so success falls back to false instead
            // of throwing.
            try { j = JObject.Parse(text); } catch { j = new JObject(); }
            ThrowIfUpgradeRequired(resp, j);
            ThrowIfClientRejected(resp, j);
            var r = new StatusResult
            {
                httpStatus = (int)resp.StatusCode,
                success = j.Value<bool?>("success") ?? false,
                message = j.Value<string>("message") ?? ""
            };
            // The logging is wrapped so that an odd response shape, such as a non-object signing
            // value, cannot fail the status call.
            try { log4net.LogManager.GetLogger(typeof(PortalClient)).Info("status app="+applicationId+" http="+r.httpStatus+" success="+r.success+" message="+r.message+" signing.issued="+(j["signing"]==null?"n/a":(j["signing"]["issued"]??(JToken)"n/a").ToString())+" encryption.issued="+(j["encryption"]==null?"n/a":(j["encryption"]["issued"]??(JToken)"n/a").ToString())); } catch {}
            if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.MethodNotAllowed)
            {
                // An empty message lets the caller tell "endpoint missing" apart from a real
                // failure, which always gets a message below.
                r.success = false;                    // endpoint not available (404/405)
                r.message = "";
                return r;
            }
            if (!r.success)
            {
                // This is a text match on the portal message, so it only works while the portal
                // keeps that wording.
                r.sessionLost = r.httpStatus == 403 && r.message.IndexOf("verify your application", StringComparison.OrdinalIgnoreCase) >= 0;
                if (r.message.Length == 0) r.message = "Unable to check the certificate status (" + r.httpStatus + ").";
                return r;
            }
            r.type              = j.Value<string>("type") ?? "";
            r.certificationClass= j.Value<string>("certification_class") ?? "";
            r.tokenType         = j.Value<string>("token_type") ?? "";
            r.certDownloaded    = j.Value<string>("cert_downloaded") ?? "";
            r.isAuthoriser      = j.Value<string>("is_authoriser") ?? "";
            r.revoked           = j.Value<bool?>("revoked") ?? false;
            var sg = j["signing"] as JObject;
            var en = j["encryption"] as JObject;
            r.signingRequired    = sg != null && (sg.Value<bool?>("required") ?? false);
            r.signingIssued      = sg != null && (sg.Value<bool?>("issued") ?? false);
            r.encryptionRequired = en != null && (en.Value<bool?>("required") ?? false);
            r.encryptionIssued   = en != null && (en.Value<bool?>("issued") ?? false);
            return r;
        }

        public class OtpResult
        {
            public bool success;
            public string message;
            public string errorCode;  // error_code as sent by the portal
            public int retryAfter;    // seconds until the cooldown clears
        }

        /// <summary>Request an OTP to the registered mobile number.</summary>
        public async Task<OtpResult> SendOtpAsync(string applicationId, string passphrase)
        {
            var j = await PostJsonAsync("/download-dsc-new/send-otp",
                new { applicationId = applicationId, passphrase = passphrase });
            return new OtpResult {
                success = j.Value<bool?>("success") ?? false,
                message = j.Value<string>("message") ?? "",
                errorCode = j.Value<string>("error_code"),
                retryAfter = j.Value<int?>("retry_after") ?? 0
            };
        }

        public async Task<OtpResult> ResendOtpAsync(string applicationId, string passphrase)
        {
            var j = await PostJsonAsync("/download-dsc-new/re-send-otp",
                new { applicationId = applicationId, passphrase = passphrase });
            return new OtpResult {
                success = j.Value<bool?>("success") ?? false,
                message = j.Value<string>("message") ?? "",
                retryAfter = j.Value<int?>("retry_after") ?? 0
            };
        }

        /// <summary>
        /// Verify OTP and retrieve enrolment details (required before the certificate call).
        /// passphrase is sent as SHA256 hex (64 chars).
        /// Returns the portal 'response.data' object on success.
        /// </summary>
        public async Task<JObject> VerifyAsync(string applicationId, string passphrase, string otp)
        {
            string pass = Sha256Hex(passphrase);
            var j = await PostJsonAsync("/download-dsc-new",
                new { applicationId = applicationId, passphrase = pass, OTP = otp });
            try { log4net.LogManager.GetLogger(typeof(PortalClient)).Info("verify app="+applicationId+" otpLen="+(otp??"").Length+" success="+j.Value<bool?>("success")+" eligible="+(j["data"]==null?"n/a":j["data"].Value<bool?>("eligible").ToString())+" error_code="+j.Value<string>("error_code")+" message="+j.Value<string>("message")); } catch {}
            // Failure, ineligibility and missing details are checked in that order. Each has its
            // own message.
            if (!(j.Value<bool?>("success") ?? false))
                throw new Exception(j.Value<string>("message") ?? "Unable to verify OTP.");
            // A successful reply can still mark the application as not eligible
            // (data.eligible=false); block here with a clear message.
            if (!(j["data"] != null && (j["data"].Value<bool?>("eligible") ?? false)))
                throw new Exception("This certificate is not yet available for download.");
            // The details come from response.data, while eligibility is read from data. These are
            // two different nodes.
            JObject data = j["response"] != null ? j["response"]["data"] as JObject : null;
            if (data == null)
                throw new Exception("Portal did not return enrolment details.");
            return data;
        }

        public class IssueResult
        {
            public bool success;
            public string cert, certChain, message, errorCode;
            public int httpStatus;
            public bool reissued;         // portal reported a re-issue
        }

        /// <summary>
        /// Call get-certificate with the parameters supplied by the caller.
        ///
        /// method == "POST" forces form-encoded POST; "GET" forces the query-string path;
        /// "AUTO" (default) tries POST and falls back to GET on a non-JSON 404/405, and
        /// remembers which one the portal supports.
        /// </summary>
        public async Task<IssueResult> GetCertificateAsync(IDictionary<string, string> p, string method)
        {
            string m = (method ?? "AUTO").Trim().ToUpperInvariant();
            // AUTO skips straight to GET once an earlier call has learned that POST is
            // unsupported. _postSupported is static, so that knowledge is shared by every
            // PortalClient in the process.
            if (m == "AUTO") m = (_postSupported == false) ? "GET" : "POST";

            var resp = await SendIssue(p, m);

            // In AUTO, a 404/405 without a JSON body means POST is not supported: fall back
            // to GET and remember it. A JSON 404/405 is a real portal answer and is kept.
            string first = null;
            // The original method argument is checked again here because m has already been
            // rewritten from AUTO. A POST that the caller forced explicitly never falls back.
            if (m == "POST" && (method ?? "AUTO").Trim().ToUpperInvariant() == "AUTO"
                && (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.MethodNotAllowed))
            {
                // The body is read once and kept in first, so the JSON parse below reuses it
                // instead of reading the content a second time.
                first = await resp.Content.ReadAsStringAsync();
                bool looksLikeJson = false;
                // Only a body that parses and carries success or error_code counts as a portal
                // answer. A JSON 404 page without those keys still triggers the fallback.
                try { var jp = JObject.Parse(first); looksLikeJson = jp["success"] != null || jp["error_code"] != null; } catch {}
                if (!looksLikeJson)
                {
                    _postSupported = false;
                    try { log4net.LogManager.GetLogger(typeof(PortalClient)).Info("get-certificate POST not available ("+(int)resp.StatusCode+"); falling back to GET"); } catch {}
                    resp = await SendIssue(p, "GET");
                    // first is cleared so the text below comes from the GET response and not from
                    // the discarded POST body.
                    first = null;
                }
                else
                {
                    _postSupported = true;
                }
            }
            else if (m == "POST" && resp.IsSuccessStatusCode)
            {
                _postSupported = true;
            }

            // first is non-null only when a JSON 404/405 from the POST is being kept as the
            // answer.
            string text = first ?? await resp.Content.ReadAsStringAsync();
            JObject j;
            try { j = JObject.Parse(text); }
            catch {
                // A non-JSON 5xx body is reported as a failed result rather than an exception.
                if ((int)resp.StatusCode >= 500) {
                    return new IssueResult { success = false, httpStatus = (int)resp.StatusCode,
                        message = "Unable to reach the certificate server. Please try again." };
                }
                throw new Exception("Unexpected issuance response (" + (int)resp.StatusCode + "): " + Trunc(text));
            }
            ThrowIfUpgradeRequired(resp, j);
            ThrowIfClientRejected(resp, j);
            try { log4net.LogManager.GetLogger(typeof(PortalClient)).Info("get-certificate "+m+" app="+(p.ContainsKey("application")?p["application"]:"?")+" type="+(p.ContainsKey("certificateType")?p["certificateType"]:"?")+" http="+(int)resp.StatusCode+" success="+(j["success"]==null?"null":j["success"].ToString())+" error_code="+j.Value<string>("error_code")+" reissued="+(j.Value<bool?>("reissued") ?? false)+" message="+j.Value<string>("message")); } catch {}
            return new IssueResult {
                // Backend may send success as number (1/0) or as bool.
                success = j.Value<int?>("success") == 1 || (j.Value<bool?>("success") ?? false),
                cert = j.Value<string>("cert"),
                certChain = j.Value<string>("certChain"),
                message = j.Value<string>("message"),
                errorCode = j.Value<string>("error_code") ?? "",
                httpStatus = (int)resp.StatusCode,
                reissued = j.Value<bool?>("reissued") ?? false
            };
        }

        /// <summary>Build + send an issue request. "POST" = form-encoded body; "GET" = GET with params in the query string.</summary>
        async Task<HttpResponseMessage> SendIssue(IDictionary<string, string> p, string m)
        {
            if (m == "POST")
            {
                var req = new HttpRequestMessage(HttpMethod.Post, _base + "/get-certificate");
                AddCsrf(req);
                req.Headers.Add("X-Requested-With", "XMLHttpRequest");
                req.Headers.Accept.ParseAdd("application/json");
                // The form string is produced before the content is attached so the signed text
                // and the sent bytes come from the same FormUrlEncodedContent.
                var form = new FormUrlEncodedContent(p);
                // Sign the exact form-encoded string the request carries.
                string formForBody = await form.ReadAsStringAsync();
                req.Content = form;
                SignRequest(req, formForBody);
                return await _http.SendAsync(req);
            }
            var sb = new StringBuilder(_base + "/get-certificate?");
            bool first = true;
            foreach (var kv in p)
            {
                if (!first) sb.Append('&');
                first = false;
                // Keys and values are escaped one by one. A null value is sent as an empty
                // parameter, not dropped.
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            // The GET path sends no CSRF header, and its signature uses an empty body.
            var get = new HttpRequestMessage(HttpMethod.Get, sb.ToString());
            get.Headers.Add("X-Requested-With", "XMLHttpRequest");
            get.Headers.Accept.ParseAdd("application/json");
            SignRequest(get, "");                                  // GET: empty body hash
            return await _http.SendAsync(get);
        }

        // ---------------- Helpers ----------------

        /// <summary>Laravel X-CSRF-TOKEN / X-XSRF-TOKEN header from whatever token source we found.</summary>
        void AddCsrf(HttpRequestMessage req)
        {
            // The page token takes priority, and the cookie token is used only when no page token
            // was found. If neither exists, no header is added.
            if (!string.IsNullOrEmpty(_csrf)) req.Headers.Add("X-CSRF-TOKEN", _csrf);
            else if (!string.IsNullOrEmpty(_csrfFromCookie)) req.Headers.Add("X-XSRF-TOKEN", _csrfFromCookie);
        }

        /// <summary>
        /// Pull Laravel's CSRF token from the portal HTML. Tried, in order (first match wins):
        ///   1. the JS property  X-CSRF-TOKEN: "..."
        ///   2. the standard Laravel meta  name="csrf-token"  (either attribute order)
        ///   3. a hidden input  name="_token"
        /// Returns null when none of those is present — the caller then falls back to the XSRF-TOKEN
        /// cookie.
        /// </summary>
        static string ExtractCsrf(string html)
        {
            // Patterns are tried in order and the first match wins. Pattern 1 and the last one
            // accept only 20 or more alphanumerics, so short placeholder values are skipped.
            string[] pats = {
                @"[""']X-CSRF-TOKEN[""']\s*:\s*[""']([A-Za-z0-9]{20,})[""']",                                          // 1
                @"<meta[^>]*name=[""']csrf-token[""'][^>]*content=[""']([^""']+)[""']",                              // 2 (name first)
                @"<meta[^>]*content=[""']([^""']+)[""'][^>]*name=[""']csrf-token[""']",                              // 2 (content first)
                @"name=[""']_token[""'][^>]*value=[""']([^""']+)[""']",                                               // 3 (name first)
                @"value=[""']([^""']+)[""'][^>]*name=[""']_token[""']",                                               // 3 (value first)
                @"csrf[_-]?token[""']?\s*[:=]\s*[""']([A-Za-z0-9]{20,})[""']",                                         // misc assignment
            };
            foreach (var p in pats)
            {
                Match m = Regex.Match(html, p, RegexOptions.IgnoreCase);
                if (m.Success) return m.Groups[1].Value;
            }
            return null;
        }

        public static string Sha256Hex(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // A null input is hashed as an empty string rather than throwing.
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new StringBuilder();
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        static string Trunc(string s)
        {
            // Newlines are flattened so the text stays on one log or message line. It is capped at
            // 200 characters plus an ellipsis.
            s = (s ?? "").Replace("\n", " ");
            return s.Length <= 200 ? s : s.Substring(0, 200) + "…";
        }
    }
}
