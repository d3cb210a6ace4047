/*
 * Turns JSON request objects from the signing service into response objects. Most public methods
 * read named string fields, trim them, and reject missing required ones with a failure code. Valid
 * requests are handed to certificate, token, soft-key, XML or PDF helpers. Results go into the
 * data field as JSON text, and the numeric code (0 or -1 for rejected input) depends on the
 * method. The two handle fields are created once per handler and shared by every token or soft-key
 * call made through it. Further methods grade a token's FIPS 140 generation, hash driver
 * libraries, sign portal requests for a fixed set of paths and describe the host machine.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Generic;
using TokenSigning.Token;
using TokenSigning.Signature;
using System.Net.Security;
using TokenSigning.Keystore;
using TokenSigning.Common;
using TokenSigning.Certificate;
using TokenSigning.Utils;

namespace TokenSigning
{
    public class TokenSigningHandler
    {
        private static readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);

        /// <summary>
        /// Created once with the handler and reused by GetTokenList, GenCsrWithNewKey, ImportCert
        /// and GetFipsVersion.
        /// </summary>
        TokenHandle tokenHandle = new TokenHandle();
        /// <summary>
        /// Used only by GenCsrWithSoftKey and ImportCertWithSoftKey.
        /// </summary>
        SoftKeyHandle softKeyHandle = new SoftKeyHandle();

        /// <summary>
        /// Looks up one certificate through CertUtils, using an optional serial plus the key-usage
        /// and alternative-name filters, and returns its details as serialized CertificateInfo. The
        /// status from CertUtils is copied into code before the null check, so a failed lookup can
        /// still carry a nonzero code; callers must also check error.
        /// </summary>
        public TSReponse GetCertificate(JObject obj)
        {
            TSReponse reponse = new TSReponse();
            string serial = obj == null ? null : (string)obj.GetValue("serial");
            // These two fields are optional; a request object that lacks either leaves it null.
            string keyUsages = obj == null ? null : ((string)obj.GetValue("keyusages"))?.Trim();
            string alternativeName = obj == null ? null : ((string)obj.GetValue("alternativename"))?.Trim();

            if (!String.IsNullOrEmpty(serial))
            {
                serial = serial.Trim();
            }

            CertUtils certUtils = new CertUtils();
            // The starting value is always replaced, because GetCertificate assigns the out
            // parameter.
            int status = 1;
            X509Certificate2 cert = certUtils.GetCertificate(serial, out status, keyUsages, alternativeName);
            reponse.code = status;
            if (cert == null)
            {
                reponse.error = "Not found certificate";
                return reponse;
            }

            string serialNumber = cert.GetSerialNumberString();
            string subjectDN = cert.Subject;
            string issuerCN = cert.Issuer;
            string validUntil = cert.NotAfter.ToShortDateString().Replace(@"//", @"////");
            string validFrom = cert.NotBefore.ToShortDateString().Replace(@"//", @"////");

            if (serialNumber == null)
            {
                reponse.error = "Not found certificate";
            }
            else
            {
                // parse subjectDN field to get O & OU

                String subjectOU = GetValueFromSubjectDN(cert, "OU");
                String subjectO = GetValueFromSubjectDN(cert, "O");

                // Validity dates use the current culture's short date format, so their text varies
                // with the machine's regional settings.
                CertificateInfo certData = new CertificateInfo(serialNumber, subjectDN, issuerCN, validFrom, validUntil)
                {
                    subjectO = subjectO,
                    subjectOU = subjectOU,
                    thumbprint = cert.Thumbprint
                };

                // The same Base64 DER encoding is stored under both base64 and certBase64, so
                // clients reading either field get the certificate.
                string base64 = Convert.ToBase64String(cert.RawData);
                certData.base64 = base64;
                certData.certBase64 = base64;

                string jsonData = JsonConvert.SerializeObject(certData);

                reponse.data = jsonData;
            }

            return reponse;
        }

        /// <summary>
        /// Splits the subject name on commas and, for each part containing key followed by '=',
        /// keeps the text after the first '='. Matches are joined with "; ". Example: "CN=A, OU=X,
        /// OU=Y" with key "OU" gives "X; Y".
        /// </summary>
        public String GetValueFromSubjectDN(X509Certificate2 certificate, String key)
        {
            try
            {
                List<String> valueList = new List<string>();
                string[] parts = certificate.SubjectName.Name.Split(',');
                foreach (string part in parts)
                {
                    if (part.Contains(key + "="))
                    {
                        string[] subparts = part.Trim().Split('=');
                        // A part with nothing after '=' still splits into two pieces, so it adds
                        // an empty entry rather than being skipped.
                        if (subparts.Length > 1)
                        {
                            valueList.Add(subparts[1]);
                        }
                    }
                }

                // When nothing matches, the result is an empty string; null comes only from an
                // exception.
                return string.Join("; ", valueList);
            }
            catch
            {

            }
        
            return null;
            
        }

        /// <summary>
        /// dllList is required. If it is missing or empty, the result is code 0 with "Bad Request".
        /// Otherwise the token infos from tokenHandle are serialized with code 1, and an empty list
        /// is still code 1.
        /// </summary>
        public TSReponse GetTokenList(JObject obj)
        {

            TSReponse response = new TSReponse();
            string dllList = obj == null ? null : (string)obj.GetValue("dllList");

            if (!String.IsNullOrEmpty(dllList))
            {
                dllList = dllList.Trim();
            }
            else
            {
                response.code = 0;
                response.error = "Bad Request";
                return response;
            }

            List<TkInfo> tokenInfos = tokenHandle.GetListTokenInfo(dllList);
            response.data = JsonConvert.SerializeObject(tokenInfos);
            response.code = 1;

            return response;

        }

        /// <summary>
        /// Needs dllName and tokenSerial. userName is passed on untrimmed and may be null. The
        /// response built here is replaced entirely by whatever GenerateKeyPair returns.
        /// </summary>
        public TSReponse GenCsrWithNewKey(JObject obj)
        {
            TSReponse response = new TSReponse();
            string dllName = obj == null ? null : (string)obj.GetValue("dllName");
            string tokenSerial = obj == null ? null : (string)obj.GetValue("tokenSerial");
            string userName = obj == null ? null : (string)obj.GetValue("userName");

            if (String.IsNullOrEmpty(dllName) || String.IsNullOrEmpty(tokenSerial))
            {
                response.code = 0;
                response.error = "Bad Request";
                return response;
            }

            dllName = dllName.Trim();
            tokenSerial = tokenSerial.Trim();

            response = tokenHandle.GenerateKeyPair(dllName, tokenSerial, userName);

            return response;
        }

        /// <summary>
        /// dllName, tokenSerial and certBase64 are required and trimmed. certCA is optional and
        /// passed to ImportCertificate untrimmed, possibly null.
        /// </summary>
        public TSReponse ImportCert(JObject obj)
        {

            TSReponse response = new TSReponse();
            string dllName = obj == null ? null : (string)obj.GetValue("dllName");
            string tokenSerial = obj == null ? null : (string)obj.GetValue("tokenSerial");
            string certBase64 = obj == null ? null : (string)obj.GetValue("certBase64");
            string certCA = obj == null ? null : (string)obj.GetValue("certCA");

            if (String.IsNullOrEmpty(dllName) || String.IsNullOrEmpty(tokenSerial) || String.IsNullOrEmpty(certBase64))
            {
                response.code = 0;
                response.error = "Bad Request";
                return response;
            }

            dllName = dllName.Trim();
            tokenSerial = tokenSerial.Trim();
            certBase64 = certBase64.Trim();

            response = tokenHandle.ImportCertificate(dllName, tokenSerial, certBase64, certCA);

            return response;
        }

        /// <summary>
        /// Maps null to empty and strips outer whitespace plus NUL and space characters, so padded
        /// token fields compare equal to plain strings. Example: "AB12\0\0 " becomes "AB12".
        /// </summary>
        static string Clean(string s)
        {
            return (s ?? "").Trim().Trim('\0', ' ').Trim();
        }

        /// <summary>
        /// Picks one token reported by the driver and grades its FIPS 140 generation with the first
        /// vendor rule that matches. The JSON result holds method, vendor, fips, an allowed flag
        /// and a readable raw explanation. Only a missing dllName or an exception gives code -1. An
        /// unmatched token or vendor still returns code 1 with allowed false.
        /// </summary>
        public TSReponse GetFipsVersion(JObject obj)
        {
            TSReponse response = new TSReponse();
            try
            {
                string dllName = obj == null ? null : (string)obj.GetValue("dllName");
                string tokenSerial = obj == null ? null : (string)obj.GetValue("tokenSerial");

                if (string.IsNullOrEmpty(dllName))
                {
                    response.code = -1;
                    response.error = "Bad Request: dllName required";
                    return response;
                }

                string fips = "unknown";
                bool allowed = false;
                string raw = "";
                string method = "none";
                string vendor = "unknown";
                string manufacturer = "";
                string model = "";
                string fw = "";
                string hw = "";
                string serial = "";

                TkInfo chosen = null;
                var all = tokenHandle.GetListTokenInfo(dllName);
                foreach (var t in all)
                {
                    // With no tokenSerial the first listed token is taken. Otherwise it is the
                    // first token whose cleaned serial matches the cleaned request serial,
                    // ignoring case.
                    if (string.IsNullOrEmpty(tokenSerial) || Clean(t.SerialNumber).Equals(Clean(tokenSerial), StringComparison.OrdinalIgnoreCase))
                    {
                        chosen = t;
                        break;
                    }
                }

                if (chosen == null)
                {
                    // No token was chosen, so every field except raw keeps its initial default and
                    // allowed stays false.
                    raw = "Selected token not found (driver " + dllName + ", serial " + tokenSerial + ")";
                }
                else
                {
                    manufacturer = Clean(chosen.ManufacturerId);
                    model = Clean(chosen.Model);
                    hw = Clean(chosen.HardwareVersion);
                    fw = Clean(chosen.FirmwareVersion);
                    serial = Clean(chosen.SerialNumber);

                    string dll = dllName ?? "";
                    // The vendor rules are tried in order, and a token matching several is graded
                    // by the first. This rule looks for substrings in the manufacturer, the model
                    // and the driver name, ignoring case.
                    bool isHyp = manufacturer.IndexOf("Hypersecu", StringComparison.OrdinalIgnoreCase) >= 0 || model.IndexOf("HYP2003", StringComparison.OrdinalIgnoreCase) >= 0 || model.IndexOf("ePass2003", StringComparison.OrdinalIgnoreCase) >= 0 || dll.IndexOf("HYP", StringComparison.OrdinalIgnoreCase) >= 0 || dll.IndexOf("eps2003", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (isHyp)
                    {
                        vendor = "Hypersecu";
                        method = "hypersecu-probe";
                        try
                        {
                            // The probe text is searched for "140-3" before "140-2", so output
                            // containing both is graded 140-3 and allowed.
                            raw = TokenSigning.Common.FipsProbeRunner.Run();
                            if (raw.IndexOf("140-3", StringComparison.OrdinalIgnoreCase) >= 0) { fips = "140-3"; allowed = true; }
                            else if (raw.IndexOf("140-2", StringComparison.OrdinalIgnoreCase) >= 0) { fips = "140-2"; allowed = false; }
                            else { fips = "unknown"; allowed = false; }
                        }
                        catch (Exception ex)
                        {
                            // A probe failure is logged and reported as unknown and not allowed,
                            // inside a code-1 response, instead of failing the whole request.
                            _LOG.Error("FIPS probe helper failed: " + ex.Message);
                            fips = "unknown";
                            allowed = false;
                            raw = "probe unavailable (" + ex.Message + "); Hypersecu token cannot be classified without the vendor probe";
                        }
                    }
                    else if (dll.IndexOf("InnaIT", StringComparison.OrdinalIgnoreCase) >= 0 || manufacturer.IndexOf("InnaIT", StringComparison.OrdinalIgnoreCase) >= 0 || manufacturer.IndexOf("Precision", StringComparison.OrdinalIgnoreCase) >= 0 || model.StartsWith("PK", StringComparison.OrdinalIgnoreCase))
                    {
                        vendor = "Precision InnaIT";
                        method = "innait-model-rule";
                        // The model's third character decides the grade: '3' means 140-3 and
                        // allowed, '1' means 140-2. Example: model "PK31" has '3' at index 2, so
                        // it is allowed. A model of two characters or fewer is unknown.
                        if (model.Length > 2 && model[2] == '3') { fips = "140-3"; allowed = true; raw = "InnaIT model " + model + " => FIPS 140-3 L3"; }
                        else if (model.Length > 2 && model[2] == '1') { fips = "140-2"; allowed = false; raw = "InnaIT model " + model + " => FIPS 140-2 L2"; }
                        else { fips = "unknown"; allowed = false; raw = "InnaIT model " + model + " not recognised"; }
                    }
                    else if (dll.IndexOf("CryptoID", StringComparison.OrdinalIgnoreCase) >= 0 || manufacturer.IndexOf("Longmai", StringComparison.OrdinalIgnoreCase) >= 0 || serial.StartsWith("CL", StringComparison.OrdinalIgnoreCase))
                    {
                        vendor = "Longmai mToken";
                        method = "mtoken-firmware-rule";
                        // Only firmware exactly "3.12" is allowed, "3.11" maps to 140-2, and
                        // anything else is unknown. fw is already cleaned, so the extra Clean
                        // changes nothing.
                        if (Clean(fw) == "3.12") { fips = "140-3"; allowed = true; raw = "mToken firmware " + fw + " => allowed (FIPS 140-3 generation)"; }
                        else if (Clean(fw) == "3.11") { fips = "140-2"; allowed = false; raw = "mToken firmware " + fw + " => FIPS 140-2 generation, not allowed"; }
                        else { fips = "unknown"; allowed = false; raw = "mToken firmware '" + fw + "' not in allowed list (3.12)"; }
                    }
                    else if (dll.IndexOf("SignatureP11", StringComparison.OrdinalIgnoreCase) >= 0 || dll.IndexOf("wdpkcs", StringComparison.OrdinalIgnoreCase) >= 0 || manufacturer.IndexOf("Watchdata", StringComparison.OrdinalIgnoreCase) >= 0 || serial.StartsWith("WD", StringComparison.OrdinalIgnoreCase))
                    {
                        vendor = "Watchdata ProxKey";
                        method = "proxkey-serial-rule";
                        // Only serials starting with "WDNX" are allowed as 140-3. Every other
                        // token reaching this branch, including other "WD" serials, is reported as
                        // 140-2.
                        if (serial.StartsWith("WDNX", StringComparison.OrdinalIgnoreCase)) { fips = "140-3"; allowed = true; raw = "ProxKey serial " + serial + " => allowed (FIPS 140-3 generation)"; }
                        else { fips = "140-2"; allowed = false; raw = "ProxKey serial " + serial + " => older generation, not allowed (requires WDNX prefix)"; }
                    }
                    else
                    {

                        vendor = "unknown";
                        method = "none";
                        fips = "unknown";
                        allowed = false;
                        // A token matching no vendor rule is graded unknown and rejected.
                        raw = "Unknown token vendor (" + manufacturer + " " + model + ", driver " + dll + ") - rejected";
                    }
                }

                // Every key is written on every path, so clients always get the same JSON shape.
                // The model and version fields stay empty when no token was chosen.
                var result = new System.Collections.Generic.Dictionary<string, object>();
                result["method"] = method;
                result["vendor"] = vendor;
                result["fips"] = fips;
                result["allowed"] = allowed;
                result["raw"] = raw;
                result["model"] = model;
                result["firmwareVersion"] = fw;
                result["hardwareVersion"] = hw;
                result["serial"] = serial;

                response.code = 1;
                response.data = JsonConvert.SerializeObject(result);
                _LOG.Info("getFipsVersion: " + response.data);
            }
            catch (Exception ex)
            {
                _LOG.Error("getFipsVersion failed: " + ex.Message);
                response.code = -1;
                response.error = "FIPS check failed: " + ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Builds a list of driver names from dllName and the comma-separated dllList. For each
        /// name that passes DriverName.IsSafe, it reports the path, process bitness, whether the
        /// file exists, its SHA-256 and size, its version info and its code-signing signer.
        /// Example: dllName "a" with dllList "b.dll, ,c" gives a.dll, b.dll and c.dll, and the
        /// blank entry is dropped.
        /// </summary>
        public TSReponse GetMiddlewareHash(JObject obj)
        {
            TSReponse response = new TSReponse();
            try
            {
                string single = obj == null ? null : (string)obj.GetValue("dllName");
                string listStr = obj == null ? null : (string)obj.GetValue("dllList");

                List<string> dllNames = new List<string>();
                // Names are not de-duplicated, so a name given in both fields is processed and
                // reported twice.
                if (!string.IsNullOrEmpty(single)) dllNames.Add(single.Trim());
                if (!string.IsNullOrEmpty(listStr))
                {
                    foreach (string p in listStr.Split(','))
                    {
                        if (p.Trim().Length > 0) dllNames.Add(p.Trim());
                    }
                }

                if (dllNames.Count == 0)
                {
                    response.code = -1;
                    response.error = "Bad Request: dllName or dllList required";
                    return response;
                }

                string sys = Environment.SystemDirectory;
                // A 32-bit process on 64-bit Windows looks in the SystemX86 folder, and any other
                // process uses the system directory. Either way, the folder matches the bitness of
                // DLLs this process could load.
                string alt = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                    ? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) : sys;

                var results = new List<System.Collections.Generic.Dictionary<string, object>>();
                foreach (string name in dllNames)
                {
                    // Names that fail the check are skipped silently and leave no entry in the
                    // result.
                    if (!DriverName.IsSafe(name)) continue;
                    var item = new System.Collections.Generic.Dictionary<string, object>();
                    // ".dll" is appended only when missing, ignoring case, so "x.DLL" is used as
                    // given.
                    string fileName = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name : name + ".dll";
                    string path = Path.Combine(alt, fileName);
                    item["dllName"] = name;
                    item["path"] = path;
                    item["bitness"] = Environment.Is64BitProcess ? "x64" : "x86";

                    if (!File.Exists(path))
                    {
                        item["found"] = false;
                        results.Add(item);
                        continue;
                    }

                    item["found"] = true;
                    // The whole file is read into memory; the same bytes are hashed and their
                    // count is reported as size.
                    byte[] bytes = File.ReadAllBytes(path);
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        // Lowercase hex with no separators, so the 32-byte digest becomes a
                        // 64-character string.
                        item["sha256"] = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                    }
                    item["size"] = bytes.Length;
                    try
                    {
                        FileVersionInfo vi = FileVersionInfo.GetVersionInfo(path);
                        item["fileVersion"] = vi.FileVersion ?? "";
                        item["productName"] = vi.ProductName ?? "";
                        item["company"] = vi.CompanyName ?? "";
                    }
                    catch { }

                    try
                    {
                        X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
                        var x509 = new X509Certificate2(cert);
                        item["signed"] = true;
                        item["signer"] = x509.GetNameInfo(X509NameType.SimpleName, false);
                        item["signerThumbprint"] = x509.Thumbprint;
                    }
                    catch
                    {
                        item["signed"] = false;
                    }
                    results.Add(item);
                }

                response.code = 1;
                response.data = JsonConvert.SerializeObject(results);
                _LOG.Info("getMiddlewareHash: " + response.data);
            }
            catch (Exception ex)
            {
                _LOG.Error("getMiddlewareHash failed: " + ex.Message);
                response.code = -1;
                response.error = "middleware hash failed: " + ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Returns the headers from ClientSigner for a request the page intends to send, but only
        /// for GET or POST to one of five fixed paths. Any rejection or signing error is returned
        /// as code -1, with the exception message as error.
        /// </summary>
        public TSReponse SignPortalRequest(string body, JObject obj)
        {
            TSReponse response = new TSReponse();
            try
            {
                // A missing method defaults to GET and a missing path to "/".
                string method = obj == null ? "GET" : (string)obj.GetValue("method") ?? "GET";
                string path = obj == null ? "/" : (string)obj.GetValue("path") ?? "/";
                if (!path.StartsWith("/")) throw new ArgumentException("path must be absolute (start with /)");
                // The allow-list check ignores the query string and trailing slashes, but the
                // original path, query included, is what gets signed. Example:
                // "/get-certificate/?x=1" is checked as "/get-certificate" and signed as given. A
                // bare "/" becomes empty and is rejected.
                string purePath = path.Split('?')[0].TrimEnd('/');
                string[] allowed = new string[] { "/download-dsc-new", "/download-dsc-new/send-otp", "/download-dsc-new/re-send-otp", "/download-dsc-new/status", "/get-certificate" };
                if (Array.IndexOf(allowed, purePath) < 0)
                    throw new ArgumentException("path not permitted for page-signed requests");
                string methodUpper = (method ?? "GET").ToUpperInvariant();
                // The method is upper-cased only for this check; the signer receives the original
                // casing.
                if (methodUpper != "GET" && methodUpper != "POST") throw new ArgumentException("method not permitted");
                var headers = TokenSigning.Download.ClientSigner.Sign(method, path, body ?? "");
                response.code = 1;
                response.data = JsonConvert.SerializeObject(headers);
            }
            catch (Exception ex)
            {
                _LOG.Error("signPortalRequest failed: " + ex.Message);
                response.code = -1;
                response.error = ex.Message;
            }
            return response;
        }

        // System Computer Info
        public string GetComputerInfo()
        {
            string macAddress = "";
            string computerName = System.Environment.MachineName;
            string osInfo = System.Environment.OSVersion.ToString();
            TSComputerInfo info = new TSComputerInfo();
            try
            {
                foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        // Indexing the first gateway throws for an interface that has none, and
                        // the inner catch then just moves on to the next interface.
                        var default_gate = netInterface.GetIPProperties().GatewayAddresses[0];

                        if (default_gate != null && !default_gate.Address.ToString().Equals("0.0.0.0"))
                        {
                            if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || netInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                            {
                                foreach (UnicastIPAddressInformation ip in netInterface.GetIPProperties().UnicastAddresses)
                                {
                                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    {
                                        macAddress = netInterface.GetPhysicalAddress().ToString();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                info = new TSComputerInfo(computerName, osInfo, macAddress);
            }
            catch (Exception ex)
            {
                // If anything outside the per-interface handling fails, the default-constructed
                // TSComputerInfo is serialized instead.
                _LOG.Error(ex);
            }
            return JsonConvert.SerializeObject(info);
        }

        /// <summary>
        /// subjectDN is required and trimmed. The key generation and CSR come entirely from
        /// softKeyHandle.GenerateKeyPair, whose TSResponseSoftKey is returned as is.
        /// </summary>
        public TSResponseSoftKey GenCsrWithSoftKey(JObject obj)
        {
            TSResponseSoftKey response = new TSResponseSoftKey();

            string subjectDN = obj == null ? null : (string)obj.GetValue("subjectDN");

            if (string.IsNullOrEmpty(subjectDN))
            {
                response.code = 0;
                response.error = "Bad Request";
                return response;
            }

            subjectDN = subjectDN.Trim();


            response = softKeyHandle.GenerateKeyPair(subjectDN);

            return response;
        }


        /// <summary>
        /// keyID and certBase64 are required and trimmed. certCA is optional and passed through
        /// untrimmed, possibly null.
        /// </summary>
        public TSReponse ImportCertWithSoftKey(JObject obj)
        {
            TSReponse response = new TSReponse();
            string keyID = obj == null ? null : (string)obj.GetValue("keyID");
            string certBase64 = obj == null ? null : (string)obj.GetValue("certBase64");
            string certCA = obj == null ? null : (string)obj.GetValue("certCA");

            if (String.IsNullOrEmpty(keyID) || String.IsNullOrEmpty(certBase64))
            {
                response.code = 0;
                response.error = "Bad Request";
                return response;
            }

            certBase64 = certBase64.Trim();
            keyID = keyID.Trim();

            response = softKeyHandle.ImportCertificate(keyID, certBase64, certCA);

            return response;
        }

        /// <summary>
        /// data must be Base64 of the XML document. It is decoded and signed with the certificate
        /// chosen by the serial, key-usage and alternative-name fields, and the signer's code and
        /// data are copied into the response.
        /// </summary>
        public TSReponse SignXml(String data, JObject obj)
        {
            TSReponse response = new TSReponse();
            // Starts at -1 so any exception, such as bad Base64, leaves a failure code with no
            // error text.
            response.code = -1;

            try
            {
                string serial = obj == null ? null : (string)obj.GetValue("serial");
                string keyUsages = obj == null ? null : ((string)obj.GetValue("keyusages"))?.Trim();
                string alternativeName = obj == null ? null : ((string)obj.GetValue("alternativename"))?.Trim();
                if (!String.IsNullOrEmpty(serial))
                {
                    serial = serial.Trim();
                }

                XMLSigner signer = new XMLSigner();
                // Invalid Base64 or a null data value throws here, and the catch leaves code -1.
                TSSigReponse sigResponse = signer.Sign(Convert.FromBase64String(data), serial, keyUsages, alternativeName);
                response.code = sigResponse.code;
                response.data = sigResponse.data;
            }
            catch (Exception e)
            {
                _LOG.Error(e);
                response.code = -1;
            }

            return response;
        }

        /// <summary>
        /// Unlike SignXml, data goes to PDFSigner exactly as received, with no Base64 decoding
        /// here. The certificate is chosen by the same three fields.
        /// </summary>
        public TSReponse SignPdfHash(String data, JObject obj)
        {
            TSReponse response = new TSReponse();
            response.code = -1;

            try
            {
                string serial = obj == null ? null : (string)obj.GetValue("serial");
                string keyUsages = obj == null ? null : ((string)obj.GetValue("keyusages"))?.Trim();
                string alternativeName = obj == null ? null : ((string)obj.GetValue("alternativename"))?.Trim();
                if (!String.IsNullOrEmpty(serial))
                {
                    serial = serial.Trim();
                }

                PDFSigner signer = new PDFSigner();
                TSSigReponse sigResponse = signer.Sign(data, serial, keyUsages, alternativeName);
                response.code = sigResponse.code;
                response.data = sigResponse.data;
            }
            catch (Exception e)
            {
                _LOG.Error(e);
                response.code = -1;
            }

            return response;
        }

        /// <summary>
        /// Signs a small authen/session XML document built from data, with a fresh GUID used when
        /// data is empty. The signed XML in the response lets the caller check which token
        /// certificate signed that session value.
        /// </summary>
        public TSReponse AuthenByToken(String data, JObject obj)
        {
            TSReponse response = new TSReponse();
            response.code = -1;

            try
            {
                if (string.IsNullOrEmpty(data))
                {
                    data = Guid.NewGuid().ToString();
                }

                String authenData = CreateXmlAuthen(data);
                string serial = obj == null ? null : (string)obj.GetValue("serial");
                string keyUsages = obj == null ? null : ((string)obj.GetValue("keyusages"))?.Trim();
                string alternativeName = obj == null ? null : ((string)obj.GetValue("alternativename"))?.Trim();
                if (!String.IsNullOrEmpty(serial))
                {
                    serial = serial.Trim();
                }

                XMLSigner signer = new XMLSigner();
                // If CreateXmlAuthen returned null, FromBase64String throws and the catch leaves
                // code -1.
                TSSigReponse sigResponse = signer.Sign(Convert.FromBase64String(authenData), serial, keyUsages, alternativeName);
                response.code = sigResponse.code;
                response.data = sigResponse.data;
            }
            catch (Exception e)
            {
                _LOG.Error(e);
                response.code = -1;
            }

            return response;
        }

        /// <summary>
        /// Returns Base64 of the XML bytes as written by XmlWriter with its default settings, which
        /// include the XML declaration, or null if writing or reading fails.
        /// </summary>
        private string CreateXmlAuthen(string sessionId)
        {
            try
            {
                // The XML is built in a uniquely named temp file and read back as bytes; the file
                // is deleted afterwards.
                string filePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xml");
                using (var writer = XmlWriter.Create(filePath))
                {
                    writer.WriteStartElement("authen");
                    // WriteElementString escapes markup characters, so the session text always
                    // stays text inside the session element.
                    writer.WriteElementString("session", sessionId);
                    writer.WriteEndElement();
                    writer.Flush();
                }
                try { return Convert.ToBase64String(File.ReadAllBytes(filePath)); }
                finally { File.Delete(filePath); }
            }
            catch (Exception e)
            {
                _LOG.Error(e);
            }

            return null;
        }

    }
}
