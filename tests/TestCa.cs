using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Tests
{
    /// <summary>
    /// A throw-away root and intermediate CA that issues certificates for the tests' requests.
    /// </summary>
    public static class TestCa
    {
        public static readonly AsymmetricCipherKeyPair RootKey = NewKey(1024), SubKey = NewKey(1024);
        public static readonly X509Certificate Root = Make(new X509Name("CN=Test Root CA, C=IN"), RootKey.Public, new X509Name("CN=Test Root CA, C=IN"), RootKey.Private, true);
        public static readonly X509Certificate Sub = Make(new X509Name("CN=Test Sub CA, C=IN"), SubKey.Public, Root.SubjectDN, RootKey.Private, true);

        /// <summary>The CA certificates as PEM, intermediate first.</summary>
        public static string ChainPem { get { return Pem(Sub) + Pem(Root); } }

        public static AsymmetricCipherKeyPair NewKey(int bits)
        {
            var g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(new SecureRandom(), bits));
            return g.GenerateKeyPair();
        }

        /// <summary>An end-entity certificate for a PEM request: its subject and its key.</summary>
        public static X509Certificate Issue(string csrPem)
        {
            var csr = (Pkcs10CertificationRequest)new PemReader(new StringReader(csrPem)).ReadObject();
            return Issue(csr.GetCertificationRequestInfo().Subject, csr.GetPublicKey());
        }

        public static X509Certificate Issue(X509Name subject, AsymmetricKeyParameter publicKey)
        {
            return Make(subject, publicKey, Sub.SubjectDN, SubKey.Private, false);
        }

        public static string Pem(object o)
        {
            var sw = new StringWriter();
            var w = new PemWriter(sw);
            w.WriteObject(o);
            w.Writer.Flush();
            return sw.ToString();
        }

        private static X509Certificate Make(X509Name subject, AsymmetricKeyParameter publicKey, X509Name issuer, AsymmetricKeyParameter signingKey, bool ca)
        {
            var g = new X509V3CertificateGenerator();
            g.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            g.SetSubjectDN(subject);
            g.SetIssuerDN(issuer);
            g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            g.SetNotAfter(DateTime.UtcNow.AddYears(1));
            g.SetPublicKey(publicKey);
            g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            return g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signingKey));
        }
    }
}
