using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using TokenSigning.Common;
using TokenSigning.Dialog;

namespace TokenSigning.Token
{
    /// <summary>
    /// Token jobs over PKCS#11. Every call loads the driver, works on one session and unloads it
    /// again, so nothing stays logged in between calls.
    /// </summary>
    public class TokenHandle
    {
        private static readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);

        public List<TkInfo> GetListTokenInfo(string dllList)
        {
            List<TkInfo> tokenInfos = new List<TkInfo>();
            foreach (string item in dllList.Split(','))
            {
                // Names with a path or other characters are dropped, as GetMiddlewareHash drops them.
                string dllName = item.Trim();
                if (!DriverName.IsSafe(dllName)) continue;

                try
                {
                    using (IPkcs11Library library = LoadLibrary(dllName))
                    {
                        foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
                        {
                            ITokenInfo tokenInfo = slot.GetTokenInfo();
                            tokenInfos.Add(new TkInfo
                            {
                                SlotId = slot.SlotId,
                                FirmwareVersion = tokenInfo.FirmwareVersion,
                                HardwareVersion = tokenInfo.HardwareVersion,
                                MinPinLen = tokenInfo.MinPinLen,
                                MaxPinLen = tokenInfo.MaxPinLen,
                                SerialNumber = tokenInfo.SerialNumber,
                                Model = tokenInfo.Model,
                                ManufacturerId = tokenInfo.ManufacturerId,
                                Label = tokenInfo.Label,
                                DllName = dllName
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    _LOG.Error("Load token driver " + dllName + " failed: " + ex.Message);
                }
            }

            return tokenInfos;
        }

        public TSReponse GenerateKeyPair(string dllName, string tokenSerial, string userName)
        {
            TSReponse response = new TSReponse();
            response.code = (int)TkErrorCode.Error;
            IPkcs11Library library = null;
            try
            {
                library = OpenToken(dllName, tokenSerial, out ISlot slot, out TkErrorCode error);
                if (slot == null)
                {
                    response.code = (int)error;
                    response.error = error == TkErrorCode.NotFoundDllFile ? "Not found token driver " + dllName : "Not found token " + tokenSerial;
                    return response;
                }

                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                {
                    if (!Login(slot, session))
                    {
                        response.code = (int)TkErrorCode.UserCancel;
                        response.error = "User cancelled";
                        return response;
                    }

                    IObjectHandle publicKey = null;
                    IObjectHandle privateKey = null;
                    try
                    {
                        GenerateRsaKeyPair(session, out publicKey, out privateKey);
                    }
                    catch (Exception ex)
                    {
                        _LOG.Error(ex);
                        response.code = (int)TkErrorCode.GenKeyFailed;
                        response.error = "Generate key pair failed: " + ex.Message;
                        return response;
                    }

                    try
                    {
                        List<IObjectAttribute> attributes = session.GetAttributeValue(publicKey, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
                        RsaKeyParameters rsa = new RsaKeyParameters(false,
                            new BigInteger(1, attributes[0].GetValueAsByteArray()), new BigInteger(1, attributes[1].GetValueAsByteArray()));
                        IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                        response.data = new JcaPKCS10CertificationRequestBuilder(userName, rsa)
                            .Build(data => session.Sign(mechanism, privateKey, data));
                        response.code = (int)TkErrorCode.Success;
                    }
                    catch (Exception ex)
                    {
                        _LOG.Error(ex);
                        response.code = (int)TkErrorCode.GenCSRFailed;
                        response.error = "Generate CSR failed: " + ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                _LOG.Error(ex);
                response.code = (int)TkErrorCode.Error;
                response.error = ex.Message;
            }
            finally
            {
                if (library != null) library.Dispose();
            }

            return response;
        }

        public TSReponse ImportCertificate(string dllName, string tokenSerial, string certBase64, string certCA)
        {
            TSReponse response = new TSReponse();
            response.code = (int)TkImportCertCode.Error;
            byte[] certificate;
            IList<X509Certificate> caCertificates;
            try
            {
                certificate = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(certBase64)).GetEncoded();
                caCertificates = ReadCertificates(certCA);
            }
            catch (Exception ex)
            {
                response.code = (int)TkImportCertCode.CertInvalid;
                response.error = "Certificate invalid: " + ex.Message;
                return response;
            }

            IPkcs11Library library = null;
            try
            {
                library = OpenToken(dllName, tokenSerial, out ISlot slot, out TkErrorCode error);
                if (slot == null)
                {
                    response.error = error == TkErrorCode.NotFoundDllFile ? "Not found token driver " + dllName : "Not found token " + tokenSerial;
                    return response;
                }

                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                {
                    if (!Login(slot, session))
                    {
                        response.code = (int)TkImportCertCode.UserCancel;
                        response.error = "User cancelled";
                        return response;
                    }

                    // Throws when no private key on the token matches the certificate's public key.
                    ObjectImporter.ImportCertificate(session, certificate);
                    foreach (X509Certificate caCertificate in caCertificates)
                    {
                        session.CreateObject(GetCaCertificateAttributes(session, caCertificate));
                    }
                    response.code = (int)TkImportCertCode.Success;
                }
            }
            catch (Exception ex)
            {
                _LOG.Error(ex);
                response.code = (int)TkImportCertCode.ImportCertFailed;
                response.error = "Import certificate failed: " + ex.Message;
            }
            finally
            {
                if (library != null) library.Dispose();
            }

            return response;
        }

        /// <summary>
        /// certCA holds the CA certificates as PEM text, or as Base64 of DER certificates or a
        /// PKCS#7 bundle; empty gives none.
        /// </summary>
        internal static IList<X509Certificate> ReadCertificates(string certCA)
        {
            if (String.IsNullOrWhiteSpace(certCA)) return new List<X509Certificate>();
            byte[] data = certCA.Contains("-----BEGIN") ? Encoding.ASCII.GetBytes(certCA) : Convert.FromBase64String(certCA.Trim());
            return new X509CertificateParser().ReadCertificates(data);
        }

        /// <summary>
        /// Resolves the driver as GetMiddlewareHash does: the system folder, ".dll" added when
        /// missing. Under Mono the system folder is "", so the loader path finds the driver.
        /// </summary>
        private static IPkcs11Library LoadLibrary(string dllName)
        {
            string sys = Environment.SystemDirectory;
            string alt = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                ? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) : sys;
            string fileName = dllName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? dllName : dllName + ".dll";
            return Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Settings.Factories, Path.Combine(alt, fileName), Settings.AppType);
        }

        /// <summary>
        /// Loads the driver and finds the slot holding the token with that serial. slot is null
        /// when either fails; the library returned (if any) must be disposed by the caller.
        /// </summary>
        private static IPkcs11Library OpenToken(string dllName, string tokenSerial, out ISlot slot, out TkErrorCode error)
        {
            slot = null;
            IPkcs11Library library;
            try
            {
                if (!DriverName.IsSafe(dllName)) throw new ArgumentException("Driver name refused");
                library = LoadLibrary(dllName);
            }
            catch (Exception ex)
            {
                _LOG.Error("Load token driver " + dllName + " failed: " + ex.Message);
                error = TkErrorCode.NotFoundDllFile;
                return null;
            }

            error = TkErrorCode.NotFoundToken;
            foreach (ISlot item in library.GetSlotList(SlotsType.WithTokenPresent))
            {
                if (item.GetTokenInfo().SerialNumber.Trim().Equals(tokenSerial.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    slot = item;
                    break;
                }
            }

            return library;
        }

        /// <summary>
        /// User login; a token with a protected authentication path takes the PIN on its own
        /// reader. False when the user cancels the PIN dialog.
        /// </summary>
        private static bool Login(ISlot slot, ISession session)
        {
            ITokenInfo tokenInfo = slot.GetTokenInfo();
            if (tokenInfo.TokenFlags.ProtectedAuthenticationPath)
            {
                session.Login(CKU.CKU_USER, (byte[])null);
                return true;
            }

            string pin = PinDialog.Ask("Token PIN", "Enter the PIN of token " + tokenInfo.Label.Trim() + " (" + tokenInfo.SerialNumber.Trim() + ")");
            if (pin == null) return false;
            session.Login(CKU.CKU_USER, pin);
            return true;
        }

        /// <summary>
        /// RSA 2048 on the token; both keys share a new CKA_ID and label, which ObjectImporter
        /// later copies to the certificate.
        /// </summary>
        private static void GenerateRsaKeyPair(ISession session, out IObjectHandle publicKey, out IObjectHandle privateKey)
        {
            var factory = session.Factories.ObjectAttributeFactory;
            byte[] id = Guid.NewGuid().ToByteArray();
            string label = BitConverter.ToString(id).Replace("-", "");

            List<IObjectAttribute> publicKeyAttributes = new List<IObjectAttribute>
            {
                factory.Create(CKA.CKA_TOKEN, true),
                factory.Create(CKA.CKA_PRIVATE, false),
                factory.Create(CKA.CKA_LABEL, label),
                factory.Create(CKA.CKA_ID, id),
                factory.Create(CKA.CKA_ENCRYPT, true),
                factory.Create(CKA.CKA_VERIFY, true),
                factory.Create(CKA.CKA_WRAP, true),
                factory.Create(CKA.CKA_MODULUS_BITS, 2048),
                factory.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 0x01, 0x00, 0x01 })
            };

            List<IObjectAttribute> privateKeyAttributes = new List<IObjectAttribute>
            {
                factory.Create(CKA.CKA_TOKEN, true),
                factory.Create(CKA.CKA_PRIVATE, true),
                factory.Create(CKA.CKA_LABEL, label),
                factory.Create(CKA.CKA_ID, id),
                factory.Create(CKA.CKA_SENSITIVE, true),
                factory.Create(CKA.CKA_EXTRACTABLE, false),
                factory.Create(CKA.CKA_DECRYPT, true),
                factory.Create(CKA.CKA_SIGN, true),
                factory.Create(CKA.CKA_UNWRAP, true)
            };

            IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);
            session.GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes, out publicKey, out privateKey);
        }

        /// <summary>
        /// A CA certificate stored public and readable without login, as ObjectImporter stores the
        /// user's one, with no key to pair it with.
        /// </summary>
        private static List<IObjectAttribute> GetCaCertificateAttributes(ISession session, X509Certificate certificate)
        {
            var factory = session.Factories.ObjectAttributeFactory;
            return new List<IObjectAttribute>
            {
                factory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                factory.Create(CKA.CKA_TOKEN, true),
                factory.Create(CKA.CKA_PRIVATE, false),
                factory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                factory.Create(CKA.CKA_LABEL, certificate.SubjectDN.ToString()),
                factory.Create(CKA.CKA_SUBJECT, certificate.SubjectDN.GetDerEncoded()),
                factory.Create(CKA.CKA_ISSUER, certificate.IssuerDN.GetDerEncoded()),
                factory.Create(CKA.CKA_SERIAL_NUMBER, new Org.BouncyCastle.Asn1.DerInteger(certificate.SerialNumber).GetDerEncoded()),
                factory.Create(CKA.CKA_VALUE, certificate.GetEncoded())
            };
        }
    }
}
