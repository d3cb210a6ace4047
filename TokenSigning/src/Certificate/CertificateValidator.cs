/*
 * Works out whether a certificate is usable at a given moment by checking its validity period, its
 * revocation status through OCSP, a CRL or both, the certificate authorities above it, and
 * optionally its key usage. GetCertChain builds the list these checks share, with the leaf at
 * index 0 and each verified issuer after it, downloading issuers from AIA URLs. Every chain-based
 * check needs at least the first two entries. ValidateCertificateCore runs the checks in order and
 * stops at the first result other than GOOD. The moment checked is an optional dd/MM/yyyy HH:mm:ss
 * string, and the static switches apply to every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using TokenSigning.Token;

namespace TokenSigning.Certificate
{
    /// <summary>
    /// Instances hold no fields of their own; behavior is tuned through the static properties, and
    /// every network access (issuer download, OCSP query, CRL fetch) happens inside the check
    /// methods.
    /// </summary>
    public class CertificateValidator
    {
        /// <summary>
        /// Logger named after this class, found through the declaring type of the running method
        /// via reflection.
        /// </summary>
        private static readonly log4net.ILog _LOG = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().ReflectedType);
        /// <summary>
        /// Embedded certificate that counts as a trusted root: IsTrustedRoot accepts it by byte
        /// comparison without a store lookup, and GetCertChain appends it for a fixed authority key
        /// identifier when the signature verifies under its key.
        /// </summary>
        private const string CERT_ROOT = "MIIFNDCCAxygAwIBAgIQdiQz69smdlqFYM0KqC/hFzANBgkqhkiG9w0BAQsFADA6MQswCQYDVQQGEwJJTjESMBAGA1UEChMJSW5kaWEgUEtJMRcwFQYDVQQDEw5DQ0EgSW5kaWEgMjAyMjAeFw0yMjAyMDIxMjA0MzdaFw00MjAyMDIxMjA0MzdaMDoxCzAJBgNVBAYTAklOMRIwEAYDVQQKEwlJbmRpYSBQS0kxFzAVBgNVBAMTDkNDQSBJbmRpYSAyMDIyMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAv3EBudWC8HY0oSwtJZCqpjQTGpEewl3EdDqUORV0qoFp78mdR/vuATXI83G7nF9RLvmNjgQgKr/bMx6gPO4Y57bMjAsgwEzleFclZka/sqc68iN5rS3huhrCX6MEINLyDOQ71MRA7GJCaNL6E3j1438eTu011mlikeZYBdkhvfpAVjCw90w8wcWDmqx66Y561T/RiXyz2uEhBBZAD43gV58eXStOeOTwAzEZYMrmp232GfmQKabYRfdIRus1avyuGea2nICEsRHE8M2tdzwpGP7oIy2qHBFJJ+3AwmwQA4DjmDkJtCD+58awohQavRNhqjsGD+ZifG3VR4i6WrKv8OWqZzcZj3g3Elr5+fRMlz1GSqkWPBw1Ev8KWTHazSUKF7OMxm3XzyXxQnw7fZF9GOVtx3adpfRPqYGgtbOP34EVkz4wsHvNMrvUrYcKymdOrnkTjlX26fIHUJpKGYkLk9q0jhMNKs4Rn8lj4pJ7YF33/ND4bjpV0ex1EAQz0iZvT37OnxNiuAZ/+4Djf075UuNX2ecWnadOrN1r8NAParZIwUoSUnWhU8TqAWWRqzFURHUZuOMQcA0geg4c9zqtBoUPgtQksbIAEsEXmDuRpwSIFjEkK11f5Eemfmfdg37KyIjQ67TRTmBA+kT9Q5JIm/e7m1ILg/HKckgLUOCnAMsCAwEAAaM2MDQwDwYDVR0TAQH/BAUwAwEB/zARBgNVHQ4ECgQITjtINlziX30wDgYDVR0PAQH/BAQDAgEGMA0GCSqGSIb3DQEBCwUAA4ICAQCdbE8d1c1DysKtrtYlApYIXTlY3N2XHNQ6gKoaVWsKa1TJ/ovrT+FV3bmQLet3aSoEG6pTe/vLZSg8WiF7cn7WuF4XlQS3yA2Uu8/cg/S4owqhQJp6K/Xg6UoSBad9Kog1H8deOfV8Nmb8a89zB4Yf8/AepId+Lr/3I6O7iub+PUT2QBXnksa+cf0yf+49GhyMCILZvctNSQd4Vxr9EgRvBARTrAgNQ9sEOJ6myOz4iTFR7T2pIFP8Cp15e8jEVI1q4IuHu3XlwJNk9f5k3gbwrzoy9P5rP8voQU3u9wh62JZa9U63b+u/Ur1tsKb5Lx0YUedtHvpIiIRurEPxumW0twjrx8TrAcXRrViSL7dsXAoYC0dXo154EE8jBAzgIIur7tJizxgXDEn4i2pu8Yd615YML9ii5BooEJ2j6fQ0nzyPRmx1Egw2Fjlgzzceai4TUOcaCKab86yyu5MZIp+BiPR840nw5MggbRgYH2nFRBA70toVm4VFlbZs3reGmaICm4ST6R395OxYS1iYBm5kXm9tLb4pkIhUxrkgyuiwE+DsWceBjHAYaXnCgUGKtiG9tfBMUw3fChoPb9L1yKdNof3zXDdTloMqEpO4BFrmjco8kt1v0LUQPhNZmQP4nqd4Hqx2384nPmWDXbQ+eePyxRteYGY0hJeDLVpyeYG8VQ==";
        /// <summary>
        /// Layout used for the VerifyResult validity fields; ConvertStringToDate reads the same
        /// day/month/year hour:minute:second order, splitting on a single space, '/' and ':'.
        /// </summary>
        private const string TIME_FORMAT = "dd/MM/yyyy HH:mm:ss";
        /// <summary>
        /// Upper bound on passes in GetCertChain; each pass adds at most one issuer, so a chain
        /// holds at most MaxChain + 1 certificates (6 with the default 5). The loop body runs once
        /// even for zero or a negative value.
        /// </summary>
        public static int MaxChain { get; set; } = 5;
        /// <summary>
        /// While false, CheckKeyUsage accepts every certificate, so ValidateCertificateCore never
        /// returns NOT_KEY_USAGE.
        /// </summary>
        public static bool IsCheckKeyUsage { get; set; } = false;
        /// <summary>
        /// Lets ValidateCertificateCore return GOOD for a one-certificate chain whose certificate
        /// is self-signed, skipping time, revocation and trust checks.
        /// </summary>
        public static bool AllowSelfCert { get; set; } = false;

        public CertificateValidator()
        {
            // ServicePointManager is process-wide, so this affects every request made through that
            // stack in the application, not only this class's downloads; GetIssuerCert sets it
            // again before each download.
            ServicePointManager.Expect100Continue = true;
        }

        /// <summary>
        /// Looks up a certificate in the current user's personal store by serial number; returns
        /// null for a null or empty serial or when nothing matches.
        /// </summary>
        public X509Certificate2 GetCertificateBySerial(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return null;
            }

            var xstore = new X509Store(System.Security.Cryptography.X509Certificates.StoreName.My,
                                       System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);

            // The serial is lower-cased before the search, and validOnly is false, so expired or
            // untrusted certificates match too; with several matches the first in the result
            // collection is returned.
            xstore.Open(OpenFlags.ReadOnly);
            var resultCollection = xstore.Certificates
                .Find(X509FindType.FindBySerialNumber, serialNumber.ToLower(), false);

            if (resultCollection.Count == 0)
            {
                _LOG.Error("Filter Serial: Nothing Found");
                return null;
            }

            return resultCollection[0];
        }

        /// <summary>
        /// Turns a timeCheck string into a local DateTime. Null, empty or malformed input, and
        /// values the DateTime constructor rejects such as month 13, all end in DateTime.Now, which
        /// is how callers passing no timeCheck check against the current moment.
        /// </summary>
        public static DateTime ConvertStringToDate(string source)
        {
            try
            {
                if (!string.IsNullOrEmpty(source))
                {
                    // Exactly one space must separate date and time; a double space or an extra
                    // trailing part gives more than two pieces and falls through to the current
                    // time.
                    var dateAndTime = source.Split(' ');

                    if (dateAndTime.Length == 2)
                    {
                        var date = dateAndTime[0].Split('/');
                        var time = dateAndTime[1].Split(':');

                        // Both parts need exactly three pieces, so a time like 10:30 without
                        // seconds is not accepted.
                        if (date.Length == 3 && time.Length == 3)
                        {
                            var day = int.Parse(date[0]);
                            var month = int.Parse(date[1]);
                            var year = int.Parse(date[2]);

                            var hour = int.Parse(time[0]);
                            var minute = int.Parse(time[1]);
                            var second = int.Parse(time[2]);

                            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse and range errors are only logged; control continues to the current-time
                // fallback below.
                _LOG.Error("CertHandle.ConverStringToDate: " + ex.Message);
            }

            return DateTime.Now;
        }

        /// <summary>
        /// Decodes a base64 DER certificate and looks up its issuer; invalid base64 or certificate
        /// bytes raise the decoding exception to the caller.
        /// </summary>
        public X509Certificate2 GetIssuerCert(String certBase64)
        {
            try
            {
                X509Certificate2 x509Cert = new X509Certificate2(Convert.FromBase64String(certBase64));
                return GetIssuerCert(x509Cert);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Fetches the issuer of x509Cert from the first CA-issuers URL in its Authority
        /// Information Access extension; only that first URL is tried. Returns null for a null
        /// certificate, a certificate without such a URL, or a failed download whose URL does not
        /// contain the file name tested below.
        /// </summary>
        public X509Certificate2 GetIssuerCert(X509Certificate2 x509Cert)
        {
            if(x509Cert != null)
            {
                try
                {
                    var caIssuer_list = CertExtention.GetAuthorityInformationAccessIssuerCertUrl(x509Cert);

                    if(caIssuer_list.Count == 0)
                    {
                        return null;
                    }

                    ServicePointManager.Expect100Continue = true;

                    string caIssuerUrl = caIssuer_list[0];
                    try
                    {
                        // The whole response body is read into memory and parsed as a certificate;
                        // a body that is not a certificate throws inside this try and reaches the
                        // fallback below.
                        WebClient client = new WebClient();
                        var resData = client.DownloadData(new Uri(caIssuerUrl));

                        if (resData == null)
                        {
                            _LOG.Error("Can not download cert from: " + caIssuerUrl);
                            return null;
                        }
                        else
                        {
                            return new X509Certificate2(resData);
                        }
                    }
                    catch (Exception)
                    {
                        // Fallback after a failed download or parse: the certificate embedded here
                        // is returned only when the issuer URL contains the file name tested
                        // below; any other URL ends in null.
                        string CER_SignX_SUBCA_CLASS3_INDIVIDUAL_BASE64 = "MIIE/zCCA+egAwIBAgIHAKb8Xg2n+DANBgkqhkiG9w0BAQsFADCByTELMAkGA1UEBhMCSU4xKDAmBgNVBAoTH0Z1dHVyaVEgU3lzdGVtcyBQcml2YXRlIExpbWl0ZWQxHTAbBgNVBAsTFENlcnRpZnlpbmcgQXV0aG9yaXR5MQ8wDQYDVQQREwYxODQxMDExGjAYBgNVBAgTEUphbW11IGFuZCBLYXNobWlyMRgwFgYDVQQJEw9BcnlhIFNhbWFqIFJvYWQxEjAQBgNVBDMTCVdhcmQgTm8gNTEWMBQGA1UEAxMNU2lnblggQ0EgMjAyMjAeFw0yMjA4MzAwNTA3MDhaFw0zMjA4MjYwODMyMzBaMHsxCzAJBgNVBAYTAklOMSgwJgYDVQQKEx9GdXR1cmlRIFN5c3RlbXMgUHJpdmF0ZSBMaW1pdGVkMQ8wDQYDVQQLEwZTdWItQ0ExMTAvBgNVBAMTKFNpZ25YIHN1Yi1DQSBmb3IgQ2xhc3MgMyBJbmRpdmlkdWFsIDIwMjIwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCYE4gxI4SLUnTrkv7e7uZ8Pl2k9Tbohq3x9S3nFRvYIMKH+Kuq/PBz++hhxe7155PvNJuUavzdVuafNvWaAntQMUcWICe1S2znlOTXJpzq4fCtn6KANmzZMznmIoC0pgyozzxqxnWgQSS5zHG/W0kv2+QYYkj0nB9+drz+o7FaOLnaPQKsWYEfgSCk4h7BWgrg48sAU7kQ4A+I2l4hlKXZVsw3SDEzokc8NZx75oc5RKu+WnCukyC1fOw5s+6JxvhU73RjYDJoNJvxq6CQCIr3Vc0GU225i0ztHY92PyffwMfdn1xyWucyl9bYoaZnEbkd/cybskGLuuqw4LcTIfpBAgMBAAGjggE3MIIBMzATBgNVHSMEDDAKgAhDKXKQ3YV4LDARBgNVHQ4ECgQIQEr2tM3nQowwgYcGCCsGAQUFBwEBBHsweTBCBggrBgEFBQcwAoY2aHR0cHM6Ly9zaWdueGNhLmNvbS9yZXBvc2l0b3J5L2FpYS9TaWduWFJvb3RDQTIwMjIuY2VyMDMGCCsGAQUFBzABhidodHRwOi8vb2NzcC5zaWdueGNhLmNvbS9TaWduWFJvb3RDQTIwMjIwRwYDVR0fBEAwPjA8oDqgOIY2aHR0cHM6Ly9zaWdueGNhLmNvbS9yZXBvc2l0b3J5L2NybC9TaWduWFJvb3RDQTIwMjIuY3JsMBIGA1UdIAQLMAkwBwYFYIJkZAIwEgYDVR0TAQH/BAgwBgEB/wIBADAOBgNVHQ8BAf8EBAMCAQYwDQYJKoZIhvcNAQELBQADggEBAFDSxTQ1gJkMsjcGAdMdjlkM2ouC2ls64oMywutMrvpjhIkHxQi01UrGk6j8HGK//RAu/48WuUDwqzp9+FQHFXktY9VuFl+jOG3MyNLECcxQbZO1X99sDJ1cWkmyRO4w91i3Kw2y8peo5xhP7BSJICYT1SglYas+aRjbMHiDZa9jF3Ae7+wNJ//+BrhHdXZRPVxXOZPdpsCCPyE1/pwQ1aQ6fyVuCJUXMJBO5fYSg3VY5z4xWUYdTsHpGgyoe6KwRT9BVIRUznp1EV1bmYjAwrgMapXOgqdC/y++jZy5KJ7NLBoSPUNIR/TCtP6rKnryAsz3cUnIUMGHpr+QV060Mq0=";
                        if (caIssuerUrl.Contains("ZenraTroClass3Individual.cer"))
                        {
                            return new X509Certificate2(Convert.FromBase64String(CER_SignX_SUBCA_CLASS3_INDIVIDUAL_BASE64));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside the download, such as reading the AIA extension, propagate to
                    // the caller.
                    throw ex;
                }
            }
            return null;
        }

        /// <summary>
        /// Decides only by CertExtention.IsSelfSigned on a BouncyCastle copy; GetCertChain uses it
        /// to stop walking once a downloaded issuer is self-signed.
        /// </summary>
        private bool IsRootCa(X509Certificate2 cert)
        {
            var parser = new X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate certBouncyCastle = parser.ReadCertificate(cert.GetRawCertData());
            return CertExtention.IsSelfSigned(certBouncyCastle);
        }

        /// <summary>
        /// True only when cert's signature verifies under issuer's public key; subject and issuer
        /// names are not compared. A failed verification is logged and returns false, while errors
        /// reading either certificate occur before the try and propagate.
        /// </summary>
        private bool IsIssuedBy(X509Certificate2 cert, X509Certificate2 issuer)
        {
            if (cert == null || issuer == null)
            {
                return false;
            }

            var parser = new X509CertificateParser();
            var certBouncyCastle = parser.ReadCertificate(cert.GetRawCertData());
            var issuerBouncyCastle = parser.ReadCertificate(issuer.GetRawCertData());
            try
            {
                certBouncyCastle.Verify(issuerBouncyCastle.GetPublicKey());
                return true;
            }
            catch (Exception ex)
            {
                _LOG.Error("Issuer signature check failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts a certificate only if CertExtention deems it self-signed, its signature verifies
        /// under its own key, and it is either the embedded CERT_ROOT or present in the current
        /// user's Root store.
        /// </summary>
        private bool IsTrustedRoot(X509Certificate2 cert)
        {
            if (cert == null || !IsRootCa(cert) || !IsIssuedBy(cert, cert))
            {
                return false;
            }

            // Exact byte match with the embedded root skips the store lookup.
            if (cert.RawData.SequenceEqual(Convert.FromBase64String(CERT_ROOT)))
            {
                return true;
            }

            // Lookup is by thumbprint only; the store is closed in finally whether or not Find
            // succeeds.
            var rootStore = new X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root,
                                          System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            try
            {
                rootStore.Open(OpenFlags.ReadOnly);
                return rootStore.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0;
            }
            finally
            {
                rootStore.Close();
            }
        }

        /// <summary>
        /// Same test as IsRootCa, but a null certificate gives false instead of an exception.
        /// </summary>
        private bool IsSelfSigned(X509Certificate2 cert)
        {
            if (cert == null)
            {
                return false;
            }

            var parser = new X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate certBouncyCastle = parser.ReadCertificate(cert.GetRawCertData());
            return CertExtention.IsSelfSigned(certBouncyCastle);

        }

        /// <summary>
        /// Builds a chain starting at certUser, each next entry being the verified issuer of the
        /// previous one. It returns the chain so far when the current certificate has no authority
        /// key identifier, its AKI equals its own SKI, or no matching issuer is found, and it ends
        /// after adding a self-signed issuer or after MaxChain passes.
        /// </summary>
        private List<X509Certificate2> GetCertChain(X509Certificate2 certUser)
        {
            if (certUser == null)
            {
                throw new Exception("User certificate is null");
            }

            List<X509Certificate2> certChain = new List<X509Certificate2>();
            certChain.Add(certUser);
            X509Certificate2 issuerCert = null;
            var indexCert = 0;

            // A self-signed user certificate yields a one-entry chain, which
            // ValidateCertificateCore accepts only with AllowSelfCert.
            if (IsSelfSigned(certUser))
            {
                return certChain;
            }

            do
            {
                try
                {
                    var authorityKeyIdentifier = CertExtention.GetAuthorityKeyIdentifier(certChain[indexCert]);
                    var subjectKeyIdentifier = CertExtention.GetSubjectKeyIdentifier(certChain[indexCert]);

                    if (authorityKeyIdentifier == null)
                    {
                        return certChain;
                    }

                    // This fixed value is compared case-sensitively; on a match the embedded
                    // CERT_ROOT is used with no download, appended only if it verifies the
                    // signature, and the chain is returned either way.
                    if (authorityKeyIdentifier.Equals("4e3b48365ce25f7d"))
                    {
                        //add root CA
                        var rootCert = new X509Certificate2(Convert.FromBase64String(CERT_ROOT));
                        if (IsIssuedBy(certChain[indexCert], rootCert))
                        {
                            certChain.Add(rootCert);
                        }
                        return certChain;
                    }

                    //note ROOT CA 
                    if (authorityKeyIdentifier.Equals(subjectKeyIdentifier, StringComparison.OrdinalIgnoreCase))
                    {
                        // AKI equal to SKI, ignoring case, marks a self-issued certificate, so it
                        // stays the last entry.
                        return certChain;
                    }

                    // Downloads the issuer named in the current certificate's AIA extension.
                    issuerCert = GetIssuerCert(certChain[indexCert]);
                    string subjectKeyIdentifierIssuerCert = CertExtention.GetSubjectKeyIdentifier(issuerCert);

                    // An issuer is kept only if its SKI matches the current AKI and it actually
                    // signed the current certificate; otherwise the chain built so far, possibly
                    // just certUser, is returned.
                    if (issuerCert != null && authorityKeyIdentifier.Equals(subjectKeyIdentifierIssuerCert, StringComparison.OrdinalIgnoreCase)
                        && IsIssuedBy(certChain[indexCert], issuerCert))
                    {
                        certChain.Add(issuerCert);
                    }
                    else
                    {
                        return certChain;
                    }

                    // A self-signed issuer ends the walk; otherwise the next pass looks for that
                    // issuer's own issuer.
                    if (IsRootCa(issuerCert))
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception in a pass is logged and the loop still advances; no exception
                    // from a pass leaves the loop, and the collected chain is returned after
                    // MaxChain passes at most.
                    _LOG.Error("CertHandle.ConverStringToDate: " + ex.Message);
                }

                // Worked count: with MaxChain 5 and a leaf, two intermediates and a self-signed
                // root, passes 0, 1 and 2 add three issuers and pass 2 breaks on the root, giving
                // four entries.
                indexCert++;
            } while (indexCert < MaxChain);
            return certChain;
        }

        /// <summary>
        /// Decodes base64 DER and builds the chain; null or empty input throws before decoding.
        /// </summary>
        private List<X509Certificate2> GetCertChain(string certBase64)
        {
            if(string.IsNullOrEmpty(certBase64))
            {
                throw new Exception("User certificate is null");
            }

            X509Certificate2 certUser = null;
            
            try
            {
                certUser = new X509Certificate2(Convert.FromBase64String(certBase64));
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return GetCertChain(certUser);
        }

        /// <summary>
        /// Builds the chain from base64 and checks the leaf against a CRL; a chain shorter than two
        /// makes the overload below throw.
        /// </summary>
        public CRLCertStatus CheckCRL(string certBase64, string crlUrl = null, string timeCheck = null)
        {
            var certChain = GetCertChain(certBase64);
            return CheckCRL(certChain, crlUrl, timeCheck);
        }

        /// <summary>
        /// Checks only certChain[0] against its issuer certChain[1] through CrlClient, passing
        /// crlUrl and timeCheck; later entries are ignored. Errors are logged and rethrown.
        /// </summary>
        public CRLCertStatus CheckCRL(
            List<X509Certificate2> certChain, 
            string crlUrl = null, 
            string timeCheck = null )
        {
            if (certChain == null || certChain.Count < 2)
            {
                throw new Exception("Certchain invalid");
            }

            if (certChain[0] == null)
            {
                throw new Exception("Not found certificate");
            }

            if (certChain[1] == null)
            {
                throw new Exception("Not found issuer certificate");
            }

            try
            {
                var client = new CrlClient();
                return client.CheckCRL(certChain[0], certChain[1], timeCheck, crlUrl);
            }
            catch (Exception ex)
            {
                _LOG.Error("CertHandle.ConverStringToDate: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Same checks as CheckCRL, but the CRL comes from the caller as base64; a null or invalid
        /// crlBase64 makes Convert.FromBase64String throw, which is logged and rethrown.
        /// </summary>
        public CRLCertStatus CheckCRLBase64(
            List<X509Certificate2> certChain,
            string crlBase64 = null,
            string timeCheck = null)
        {
            if (certChain == null || certChain.Count < 2)
            {
                throw new Exception("Certchain invalid");
            }

            if (certChain[0] == null)
            {
                throw new Exception("Not found certificate");
            }

            if (certChain[1] == null)
            {
                throw new Exception("Not found issuer certificate");
            }

            try
            {
                var client = new CrlClient();
                return client.CheckCRL(certChain[0], certChain[1], timeCheck, Convert.FromBase64String(crlBase64));
            }
            catch (Exception ex)
            {
                _LOG.Error("CertHandle.ConverStringToDate: " + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Builds the chain from base64, then queries OCSP for the leaf.
        /// </summary>
        public OcspCertStatus CheckOCSP(string certBase64, string ocspUrl = null, string timeCheck = null)
        {
            var certChain = GetCertChain(certBase64);
            return CheckOCSP(certChain, ocspUrl, timeCheck);
        }

        /// <summary>
        /// Asks an OCSP responder about certChain[0], naming certChain[1] as issuer in the request.
        /// An explicit ocspUrl wins; otherwise the first OCSP URL in the leaf's AIA extension is
        /// used, and a leaf without one throws.
        /// </summary>
        public OcspCertStatus CheckOCSP(List<X509Certificate2> certChain, string ocspUrl = null, string timeCheck = null)
        {
            if (certChain == null || certChain.Count < 2)
            {
                throw new Exception("Certchain invalid");
            }

            if (certChain[0] == null)
            {
                throw new Exception("Not found certificate");
            }

            if (certChain[1] == null)
            {
                throw new Exception("Not found issuer certificate");
            }

            try
            {
                string ocspUrlToUse = null;

                if (string.IsNullOrEmpty(ocspUrl))
                {
                    var ocspUrl_list = CertExtention.GetAuthorityInformationAccessOcspUrl(certChain[0]);

                    if (ocspUrl_list.Count == 0)
                    {
                        _LOG.Error("No OCSP url found in certificate");
                        throw new Exception("CertificateHandle.OcspVerifyCert: No OCSP url found in certificate");
                    }

                    ocspUrlToUse = ocspUrl_list[0];
                }
                else
                {
                    ocspUrlToUse = ocspUrl;
                }
               

                _LOG.Info("url=" + ocspUrlToUse);
                // Both certificates are re-read as BouncyCastle objects because the OcspClient
                // helpers take that type.
                var parser = new X509CertificateParser();
                var certX509 = parser.ReadCertificate(certChain[0].GetRawCertData());
                var issuerX509 = parser.ReadCertificate(certChain[1].GetRawCertData());

                // The request identifies the leaf by issuer and serial number; it is posted with
                // OCSP request and response media types, and the reply is evaluated for the leaf
                // at timeCheck.
                var ocspReq = OcspClient.GenerateOcspRequest(issuerX509, certX509.SerialNumber);
                var data = OcspClient.PostData(ocspUrlToUse, ocspReq.GetEncoded(), "application/ocsp-request", "application/ocsp-response");
                return OcspClient.ProcessOcspResponse(certX509, issuerX509, data, timeCheck);
            }
            catch (Exception ex)
            {
                _LOG.Error("CertHandle.ConverStringToDate: " + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Decodes base64 DER and runs the validity-period check; decoding errors propagate.
        /// </summary>
        public CERTIFICATE_STATUS CheckValidTime(String certBase64, string timeCheck = null)
        {
            try
            {
                X509Certificate2 x509Cert = new X509Certificate2(Convert.FromBase64String(certBase64));
                return CheckValidTime(x509Cert, timeCheck);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// X509Certificate2 gives NotBefore and NotAfter in local time, matching the local DateTime
        /// from ConvertStringToDate. Both bounds are inclusive, so a check time equal to either
        /// returns GOOD.
        /// </summary>
        public CERTIFICATE_STATUS CheckValidTime(X509Certificate2 x509Cert, string timeCheck = null)
        {
            if (x509Cert == null)
            {
                throw new Exception("Not found certificate");
            }

            DateTime notAfter = x509Cert.NotAfter;
            DateTime notBefore = x509Cert.NotBefore;

            DateTime checkTime = ConvertStringToDate(timeCheck);

            if (checkTime < notBefore)
            {
                return CERTIFICATE_STATUS.NOT_YET_VALID;
            }

            if (checkTime > notAfter)
            {
                return CERTIFICATE_STATUS.EXPIRED;
            }

            return CERTIFICATE_STATUS.GOOD;
        }

        /// <summary>
        /// With NOT_USE only the validity period is checked and no chain is built, so no network
        /// access occurs; other options build the chain first.
        /// </summary>
        public CERTIFICATE_STATUS ValidateCertificate(
            String certBase64,
            string timeCheck = null,
            String ocspUrl = null,
            String crlUrl = null,
            VALIDATE_CERT_OPTION option = VALIDATE_CERT_OPTION.USE_OCSP)
        {
            if (VALIDATE_CERT_OPTION.NOT_USE == option)
            {
                return CheckValidTime(certBase64, timeCheck);
            }

            var certChain = GetCertChain(certBase64);
            return ValidateCertificate(certChain, timeCheck, ocspUrl, crlUrl, option);
        }

        /// <summary>
        /// Same dispatch as the base64 overload, for an already decoded certificate.
        /// </summary>
        public CERTIFICATE_STATUS ValidateCertificate(
            X509Certificate2 cert,
            string timeCheck = null,
            String ocspUrl = null,
            String crlUrl = null,
            VALIDATE_CERT_OPTION option = VALIDATE_CERT_OPTION.USE_OCSP)
        {
            try
            {

                if (VALIDATE_CERT_OPTION.NOT_USE == option)
                {
                    return CheckValidTime(cert, timeCheck);
                }

                var certChain = GetCertChain(cert);
                return ValidateCertificate(certChain, timeCheck, ocspUrl, crlUrl, option);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Passes no CRL bytes, so every CRL call, including the trust-path step, uses crlUrl.
        /// </summary>
        public CERTIFICATE_STATUS ValidateCertificate(
            List<X509Certificate2> certChain,
            string timeCheck = null,
            String ocspUrl = null,
            String crlUrl = null,
            VALIDATE_CERT_OPTION option = VALIDATE_CERT_OPTION.USE_OCSP)
        {
            return ValidateCertificateCore(certChain, null, crlUrl, timeCheck, ocspUrl, option);
        }

        /// <summary>
        /// ValidateCertificateCore takes crlBase64 before crlUrl and timeCheck before ocspUrl,
        /// unlike these public overloads.
        /// </summary>
        public CERTIFICATE_STATUS ValidateCertificateCrlBase64(
            List<X509Certificate2> certChain,
            string crlBase64,
            string timeCheck = null,
            String ocspUrl = null,
            VALIDATE_CERT_OPTION option = VALIDATE_CERT_OPTION.USE_OCSP)
        {
            return ValidateCertificateCore(certChain, crlBase64, null, timeCheck, ocspUrl, option);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns at the first result other than GOOD: chain
        /// shape, leaf validity period, revocation per option, CRL and trust check of the CA part
        /// of the chain, then key usage. A non-empty crlBase64 replaces crlUrl in every CRL call.
        /// </summary>
        private CERTIFICATE_STATUS ValidateCertificateCore(
            List<X509Certificate2> certChain,
            string crlBase64,
            string crlUrl,
            string timeCheck = null,
            String ocspUrl = null,
            VALIDATE_CERT_OPTION option = VALIDATE_CERT_OPTION.USE_OCSP)
        {
            try
            {
                if (certChain == null || certChain.Count < 2)
                {
                    // A one-certificate chain passes only when AllowSelfCert is on and the
                    // certificate is self-signed; all other short chains throw.
                    if (certChain != null && certChain.Count == 1 && AllowSelfCert && IsSelfSigned(certChain[0]))
                    {
                        return CERTIFICATE_STATUS.GOOD;
                    }

                    throw new Exception("Certchain invalid");
                }

                if (certChain[0] == null)
                {
                    throw new Exception("Not found certificate");
                }

                if (certChain[1] == null)
                {
                    throw new Exception("Not found issuer certificate");
                }

                CERTIFICATE_STATUS ret = CERTIFICATE_STATUS.UNKNOWN;

                // Validity is checked before any network call, so an expired or not-yet-valid leaf
                // returns without contacting OCSP or CRL services.
                ret = CheckValidTime(certChain[0], timeCheck);

                if (ret != CERTIFICATE_STATUS.GOOD)
                {
                    return ret;
                }

                // NOT_USE reaching here returns GOOD with only chain shape and time checked,
                // skipping trust and key usage.
                if(VALIDATE_CERT_OPTION.NOT_USE == option)
                {
                    return ret;
                }

                CRLCertStatus crlStatus = CRLCertStatus.UNKNOWN;
                OcspCertStatus ocspStatus = OcspCertStatus.UNKNOWN;
                // USE_CRL consults only the CRL; CRL errors propagate as exceptions rather than
                // becoming UNKNOWN.
                if (VALIDATE_CERT_OPTION.USE_CRL == option)
                {
                    if(!string.IsNullOrEmpty(crlBase64))
                    {
                        crlStatus = CheckCRLBase64(certChain, crlBase64, timeCheck);
                    }
                    else
                    {
                        crlStatus = CheckCRL(certChain, crlUrl, timeCheck);
                    }

                    switch (crlStatus)
                    {
                        case CRLCertStatus.REVOKED:
                            ret = CERTIFICATE_STATUS.REVOKED;
                            break;

                        case CRLCertStatus.UNKNOWN:
                            ret = CERTIFICATE_STATUS.UNKNOWN;
                            break;

                        case CRLCertStatus.UNREVOKED:
                            ret = CERTIFICATE_STATUS.GOOD;
                            break;
                    }
                }
                else if (VALIDATE_CERT_OPTION.USE_OCSP == option)
                {
                    // USE_OCSP consults only the responder; an OCSP exception is not turned into a
                    // CRL attempt.
                    ocspStatus = CheckOCSP(certChain, ocspUrl, timeCheck);
                    _LOG.Info(String.Format("ocspStattus={0}", ocspStatus));

                    switch (ocspStatus)
                    {
                        case OcspCertStatus.REVOKED:
                            ret = CERTIFICATE_STATUS.REVOKED;
                            break;

                        case OcspCertStatus.UNKNOWN:
                            ret = CERTIFICATE_STATUS.UNKNOWN;
                            break;

                        case OcspCertStatus.GOOD:
                            ret = CERTIFICATE_STATUS.GOOD;
                            break;
                    }
                }
                else
                {
                    // Any other option asks OCSP first and consults the CRL only when OCSP answers
                    // UNKNOWN. Example: OCSP UNKNOWN then CRL UNREVOKED gives GOOD and goes on to
                    // the trust check; OCSP REVOKED returns REVOKED with no CRL lookup.
                    ocspStatus = CheckOCSP(certChain, ocspUrl, timeCheck);

                    _LOG.Info(String.Format("ocspStattus={0}", ocspStatus));
                    if (OcspCertStatus.UNKNOWN == ocspStatus)
                    {
                        if (!string.IsNullOrEmpty(crlBase64))
                        {
                            crlStatus = CheckCRLBase64(certChain, crlBase64, timeCheck);
                        }
                        else
                        {
                            crlStatus = CheckCRL(certChain, crlUrl, timeCheck);
                        }
                        switch (crlStatus)
                        {
                            case CRLCertStatus.REVOKED:
                                ret = CERTIFICATE_STATUS.REVOKED;
                                break;

                            case CRLCertStatus.UNKNOWN:
                                ret = CERTIFICATE_STATUS.UNKNOWN;
                                break;

                            case CRLCertStatus.UNREVOKED:
                                ret = CERTIFICATE_STATUS.GOOD;
                                break;
                        }
                    }
                    else if (OcspCertStatus.GOOD == ocspStatus)
                    {
                        ret = CERTIFICATE_STATUS.GOOD;
                    }
                    else if (OcspCertStatus.REVOKED == ocspStatus)
                    {
                        ret = CERTIFICATE_STATUS.REVOKED;
                    }
                }

                // Anything but GOOD, UNKNOWN included, ends validation here before the trust-path
                // check.
                if (ret != CERTIFICATE_STATUS.GOOD)
                {
                    return ret;
                }

                // The trust step checks each CA certificate against the next one's CRL and
                // requires the last chain entry to be a trusted root.
                if (!string.IsNullOrEmpty(crlBase64))
                {
                    if (!CheckTrustedPathCrlBase64(certChain, crlBase64, timeCheck, ocspUrl))
                    {
                        return CERTIFICATE_STATUS.CERT_NOT_TRUSTED;
                    }
                }
                else
                {
                    if (!CheckTrustedPath(certChain, timeCheck, ocspUrl, crlUrl))
                    {
                        return CERTIFICATE_STATUS.CERT_NOT_TRUSTED;
                    }
                }

                // Runs last, after revocation and trust have passed; with IsCheckKeyUsage off the
                // result here is always GOOD.
                if (CheckKeyUsage(certChain[0]))
                {
                    return CERTIFICATE_STATUS.GOOD;
                }
                else
                {
                    return CERTIFICATE_STATUS.NOT_KEY_USAGE;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fills verStatus with the encoded certificate, serial, thumbprint and validity bounds in
        /// TIME_FORMAT, then the validation status. Any exception, from chain building or a network
        /// check alike, sets certStatus to UNKNOWN instead of propagating; fields filled before the
        /// failure stay set.
        /// </summary>
        public void GetCertificateStatus(X509Certificate2 certUser, VerifyResult verStatus,
            string crlBase64 = null,
            string crlUrl = null,
            string timeCheck = null,
            String ocspUrl = null,
            VALIDATE_CERT_OPTION validateOption = VALIDATE_CERT_OPTION.USE_OCSP
            )
        {
            try
            {
                // Set first, from the input certificate, so it is present even when chain building
                // fails.
                verStatus.certificate = Convert.ToBase64String(certUser.RawData);
                var certChain = GetCertChain(certUser);

                // certChain[0] is certUser, since GetCertChain starts the list with it.
                verStatus.serialNumber = certChain[0].SerialNumber;
                verStatus.validFrom = certChain[0].NotBefore.ToString(TIME_FORMAT);
                verStatus.validTo = certChain[0].NotAfter.ToString(TIME_FORMAT);
                verStatus.thumbprint = certChain[0].Thumbprint;

                // A non-empty crlBase64 takes precedence over crlUrl.
                if (!string.IsNullOrEmpty(crlBase64))
                {
                    verStatus.certStatus = ValidateCertificateCrlBase64(certChain, crlBase64,
                        timeCheck,
                        ocspUrl,
                        validateOption
                        );
                }
                else
                {
                    verStatus.certStatus = ValidateCertificate(certChain,
                        timeCheck,
                        ocspUrl,
                        crlUrl,
                        validateOption);
                }
            }
            catch
            {
                verStatus.certStatus = CERTIFICATE_STATUS.UNKNOWN;
                return;
            }
        }

        /// <summary>
        /// Decodes the base64 certificate, builds its chain and checks the trust path.
        /// </summary>
        public bool CheckTrustedPath(String certBase64,
            String timeCheck = null,
            String ocspUrl = null,
            String crlUrl = null)
        {
            return CheckTrustedPath(GetCertChain(certBase64), timeCheck, ocspUrl, crlUrl);
        }

        public bool CheckTrustedPath(X509Certificate2 cert,
            String timeCheck = null,
            String ocspUrl = null,
            String crlUrl = null)
        {
            return CheckTrustedPath(GetCertChain(cert), timeCheck, ocspUrl, crlUrl);
        }

        /// <summary>
        /// Each certificate from index 1 except the last must be UNREVOKED on the CRL checked
        /// against the next one, and the last must pass IsTrustedRoot. Example: for [leaf,
        /// intermediate, root] the intermediate is checked against the root, then the root must be
        /// trusted; for [leaf, issuer] no CRL is checked and only the issuer must be trusted. The
        /// leaf is not checked here, and the same crlUrl is passed at every level.
        /// </summary>
        public bool CheckTrustedPath(List<X509Certificate2> certChain,
            String timeCheck = null,
            String ocspUrl = null,
            String crlUrl = null)
        {

            if (certChain == null || certChain.Count < 2)
            {
                throw new Exception("Certchain invalid");
            }

            if (certChain[0] == null)
            {
                throw new Exception("Not found certificate");
            }

            if (certChain[1] == null)
            {
                throw new Exception("Not found issuer certificate");
            }

            for (var i = 1; i < certChain.Count; i++)
            {
                List<X509Certificate2> caCrtPath = new List<X509Certificate2>();
                caCrtPath.Add(certChain[i]);
                // The last entry has no issuer in the list, so it is judged by trust rather than
                // revocation.
                if (i == certChain.Count - 1)
                {
                    return IsTrustedRoot(certChain[i]);
                }

                caCrtPath.Add(certChain[i + 1]);
                // Each two-entry list makes CheckCRL test certChain[i] against certChain[i + 1];
                // UNKNOWN fails just like REVOKED.
                CRLCertStatus status = CheckCRL(caCrtPath, crlUrl, timeCheck);

                if (status != CRLCertStatus.UNREVOKED)
                {
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// Same walk as CheckTrustedPath, but every CA level is checked using the single CRL
        /// supplied as base64.
        /// </summary>
        public bool CheckTrustedPathCrlBase64(List<X509Certificate2> certChain,
            String crlBase64,
            String timeCheck = null,
            String ocspUrl = null)
        {

            if (certChain == null || certChain.Count < 2)
            {
                throw new Exception("Certchain invalid");
            }

            if (certChain[0] == null)
            {
                throw new Exception("Not found certificate");
            }

            if (certChain[1] == null)
            {
                throw new Exception("Not found issuer certificate");
            }

            for (var i = 1; i < certChain.Count; i++)
            {
                List<X509Certificate2> caCrtPath = new List<X509Certificate2>();
                caCrtPath.Add(certChain[i]);
                if (i == certChain.Count - 1)
                {
                    return IsTrustedRoot(certChain[i]);
                }

                caCrtPath.Add(certChain[i + 1]);
                // The same crlBase64 is passed for every pair.
                CRLCertStatus status = CheckCRLBase64(caCrtPath, crlBase64, timeCheck);

                if (status != CRLCertStatus.UNREVOKED)
                {
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// With IsCheckKeyUsage false every certificate passes; otherwise
        /// CertExtention.isHasDocumentSigning decides.
        /// </summary>
        public bool CheckKeyUsage(X509Certificate2 cert)
        {
            if(!IsCheckKeyUsage)
            {
                return true;
            }

            return CertExtention.isHasDocumentSigning(cert);

        }
    }
}
