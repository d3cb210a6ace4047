// STAND-IN for the CA behind the enrolment portal (a server): it issues certificates from CSRs
// with its own key and answers its AIA (CA certificate), OCSP and CRL endpoints. Not product code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace PortalStandIn
{
    /// <summary>Options for <see cref="StandInServer.Issue(string, IssueOptions)"/>.</summary>
    public class IssueOptions
    {
        /// <summary>Default: now - 5 min.</summary>
        public DateTime? NotBefore;
        /// <summary>Default: NotBefore + 1 year.</summary>
        public DateTime? NotAfter;
        /// <summary>false (default): a signing certificate (digitalSignature, nonRepudiation);
        /// true: an encryption certificate (keyEncipherment, dataEncipherment).</summary>
        public bool Encryption;
        /// <summary>Adds the document-signing extended key usages (1.3.6.1.4.1.311.10.3.12 and
        /// 1.3.6.1.5.5.7.3.36) besides emailProtection and clientAuth. Default true.</summary>
        public bool DocumentSigning = true;
        /// <summary>Subject alternative name (rfc822Name), when given.</summary>
        public string Email;
        /// <summary>Adds the subject key identifier. Default true.</summary>
        public bool SubjectKeyIdentifier = true;
    }

    /// <summary>The CA: a self-signed RSA root kept as ca.crt/ca.key in the state folder.</summary>
    internal class StandInCa
    {
        public const string DocumentSigningMs = "1.3.6.1.4.1.311.10.3.12";
        public const string DocumentSigningKp = "1.3.6.1.5.5.7.3.36";

        private readonly string _stateDir;
        private readonly SecureRandom _random = new SecureRandom();
        private readonly object _lock = new object();
        public readonly X509Certificate Cert;
        private readonly AsymmetricKeyParameter _key;

        public StandInCa(string stateDir)
        {
            _stateDir = stateDir;
            string crt = Path.Combine(stateDir, "ca.crt"), key = Path.Combine(stateDir, "ca.key");
            if (File.Exists(crt) && File.Exists(key))
            {
                Cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(crt));
                using (var r = new StreamReader(key))
                    _key = ((AsymmetricCipherKeyPair)new PemReader(r).ReadObject()).Private;
                return;
            }
            var kp = NewKeyPair();
            var name = new X509Name("CN=ZenraTro Stand-in CA,OU=Stand-in,O=Portal Stand-in,C=IN");
            var g = new X509V3CertificateGenerator();
            g.SetSerialNumber(NewSerial());
            g.SetIssuerDN(name);
            g.SetSubjectDN(name);
            g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            g.SetNotAfter(DateTime.UtcNow.AddYears(10));
            g.SetPublicKey(kp.Public);
            g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature));
            g.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(kp.Public));
            g.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(kp.Public));
            Cert = g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", kp.Private));
            _key = kp.Private;
            File.WriteAllBytes(crt, Cert.GetEncoded());
            using (var w = new StreamWriter(key)) new PemWriter(w).WriteObject(kp.Private);
        }

        public AsymmetricCipherKeyPair NewKeyPair()
        {
            var kg = new RsaKeyPairGenerator();
            kg.Init(new KeyGenerationParameters(_random, 2048));
            return kg.GenerateKeyPair();
        }

        private BigInteger NewSerial() { return new BigInteger(120, _random).Add(BigInteger.One); }

        /// <summary>Parse a CSR given as PEM, bare base64 or DER bytes, and check its signature.</summary>
        public static Pkcs10CertificationRequest ParseCsr(string csr)
        {
            string b64 = string.Concat((csr ?? "").Split('\n')
                .Select(l => l.Trim()).Where(l => !l.StartsWith("-----")));
            var req = new Pkcs10CertificationRequest(Convert.FromBase64String(b64.Replace(" ", "+")));
            if (!req.Verify()) throw new InvalidDataException("The CSR's signature does not verify.");
            return req;
        }

        /// <summary>Issue a certificate for the CSR's subject and key, pointing at baseUrl's
        /// /ca.cer (AIA caIssuers), /ocsp (AIA OCSP) and /ca.crl (CRL distribution point).</summary>
        public X509Certificate Issue(Pkcs10CertificationRequest csr, IssueOptions o, string baseUrl)
        {
            o = o ?? new IssueOptions();
            var info = csr.GetCertificationRequestInfo();
            return Issue(info.Subject, csr.GetPublicKey(), o, baseUrl);
        }

        public X509Certificate Issue(X509Name subject, AsymmetricKeyParameter publicKey, IssueOptions o, string baseUrl)
        {
            DateTime nb = o.NotBefore ?? DateTime.UtcNow.AddMinutes(-5);
            var g = new X509V3CertificateGenerator();
            g.SetSerialNumber(NewSerial());
            g.SetIssuerDN(Cert.SubjectDN);
            g.SetSubjectDN(subject);
            g.SetNotBefore(nb);
            g.SetNotAfter(o.NotAfter ?? nb.AddYears(1));
            g.SetPublicKey(publicKey);
            g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(o.Encryption
                ? KeyUsage.KeyEncipherment | KeyUsage.DataEncipherment
                : KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            var ekus = new List<DerObjectIdentifier> { KeyPurposeID.id_kp_emailProtection, KeyPurposeID.id_kp_clientAuth };
            if (o.DocumentSigning) { ekus.Add(new DerObjectIdentifier(DocumentSigningMs)); ekus.Add(new DerObjectIdentifier(DocumentSigningKp)); }
            g.AddExtension(X509Extensions.ExtendedKeyUsage, false, new DerSequence(ekus.Cast<Asn1Encodable>().ToArray()));
            if (o.SubjectKeyIdentifier)
                g.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(publicKey));
            g.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(Cert.GetPublicKey()));
            g.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(new[] {
                new AccessDescription(AccessDescription.IdADCAIssuers, new GeneralName(GeneralName.UniformResourceIdentifier, baseUrl + "/ca.cer")),
                new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, baseUrl + "/ocsp")) }));
            g.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] {
                new DistributionPoint(new DistributionPointName(new GeneralNames(
                    new GeneralName(GeneralName.UniformResourceIdentifier, baseUrl + "/ca.crl"))), null, null) }));
            if (!string.IsNullOrEmpty(o.Email))
                g.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.Rfc822Name, o.Email)));
            return g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _key));
        }

        // ---------------- revocation list: <state>/revoked.txt, "SERIALHEX yyyy-MM-ddTHH:mm:ssZ" a line ----------------

        string RevokedFile => Path.Combine(_stateDir, "revoked.txt");

        public void Revoke(string serialHex)
        {
            lock (_lock)
            {
                var serial = new BigInteger(serialHex.Replace(" ", ""), 16);
                if (Revoked().ContainsKey(serial)) return;
                File.AppendAllText(RevokedFile, serial.ToString(16).ToUpperInvariant() + " "
                    + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\n");
            }
        }

        /// <summary>Serial → revocation time, read from the file on every call (so it can be edited by hand).</summary>
        public Dictionary<BigInteger, DateTime> Revoked()
        {
            var d = new Dictionary<BigInteger, DateTime>();
            lock (_lock)
            {
                if (!File.Exists(RevokedFile)) return d;
                foreach (var line in File.ReadAllLines(RevokedFile))
                {
                    var p = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0) continue;
                    DateTime t = p.Length > 1 ? DateTime.Parse(p[1], null, System.Globalization.DateTimeStyles.AdjustToUniversal) : DateTime.UtcNow.AddMinutes(-1);
                    d[new BigInteger(p[0], 16)] = t;
                }
            }
            return d;
        }

        /// <summary>A CRL signed by the CA listing every revoked serial; valid for one day.</summary>
        public byte[] Crl()
        {
            var g = new X509V2CrlGenerator();
            g.SetIssuerDN(Cert.SubjectDN);
            g.SetThisUpdate(DateTime.UtcNow.AddMinutes(-1));
            g.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            foreach (var r in Revoked()) g.AddCrlEntry(r.Key, r.Value, CrlReason.KeyCompromise);
            g.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(Cert.GetPublicKey()));
            g.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond)));
            return g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _key)).GetEncoded();
        }

        /// <summary>Answer a DER OCSP request: per CertID, revoked / good (this CA) / unknown
        /// (another issuer); the nonce is echoed; signed by the CA key.</summary>
        public byte[] Ocsp(byte[] request)
        {
            var gen = new OCSPRespGenerator();
            OcspReq req;
            try { req = new OcspReq(request); }
            catch (Exception) { return gen.Generate(OcspRespStatus.MalformedRequest, null).GetEncoded(); }
            var revoked = Revoked();
            var b = new BasicOcspRespGenerator(Cert.GetPublicKey());
            DateTime now = DateTime.UtcNow;
            foreach (Req r in req.GetRequestList())
            {
                CertificateID id = r.GetCertID();
                CertificateStatus status;
                if (!id.MatchesIssuer(Cert)) status = new UnknownStatus();
                else if (revoked.ContainsKey(id.SerialNumber)) status = new RevokedStatus(revoked[id.SerialNumber], CrlReason.KeyCompromise);
                else status = CertificateStatus.Good;
                b.AddResponse(id, status, now.AddMinutes(-1), now.AddDays(1), null);
            }
            var nonce = req.RequestExtensions?.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
            if (nonce != null)
                b.SetResponseExtensions(new X509Extensions(new Dictionary<DerObjectIdentifier, X509Extension> { { OcspObjectIdentifiers.PkixOcspNonce, nonce } }));
            var basic = b.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _key), new[] { Cert }, now);
            return gen.Generate(OcspRespStatus.Successful, basic).GetEncoded();
        }

        /// <summary>A new key and a certificate for subjectDn, as a PKCS#12 Mono can import (3DES).</summary>
        public byte[] IssuePfx(string subjectDn, string password, IssueOptions o, string baseUrl)
        {
            // Mono's user store pads the private key's integers to the modulus' (or a prime's)
            // length and its native key import refuses a padded integer, so a key with a shorter
            // one is drawn again.
            AsymmetricCipherKeyPair kp;
            RsaPrivateCrtKeyParameters k;
            do { kp = NewKeyPair(); k = (RsaPrivateCrtKeyParameters)kp.Private; }
            while (k.Exponent.BitLength <= 2040 || new[] { k.DP, k.DQ, k.QInv }.Any(v => v.BitLength <= 1016));
            var cert = Issue(new X509Name(subjectDn), kp.Public, o ?? new IssueOptions(), baseUrl);
            var store = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            var entry = new X509CertificateEntry(cert);
            store.SetKeyEntry("signer", new AsymmetricKeyEntry(kp.Private), new[] { entry, new X509CertificateEntry(Cert) });
            using (var ms = new MemoryStream())
            {
                store.Save(ms, (password ?? "").ToCharArray(), _random);
                return ms.ToArray();
            }
        }
    }
}
