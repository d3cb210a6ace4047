using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace TokenSigning.Token
{
    /// <summary>
    /// Builds a PKCS#10 request for a DN string whose names Pkcs11Configuration knows, each value
    /// in its definition's ValueType. The signature (SHA-256 with RSA) is made by the caller's
    /// function, so the key may sit on a token or in memory.
    /// </summary>
    class JcaPKCS10CertificationRequestBuilder
    {
        private CertificationRequestInfo _Info;

        /// <summary>
        /// Throws ArgumentException when the DN does not parse or names an unknown entry.
        /// </summary>
        public JcaPKCS10CertificationRequestBuilder(string subjectDN, AsymmetricKeyParameter publicKey)
        {
            _Info = new CertificationRequestInfo(GetX509Name(subjectDN),
                SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey), new DerSet());
        }

        /// <summary>
        /// sign gets the DER of the request info and returns its SHA256withRSA signature. The
        /// request comes back as PEM ("CERTIFICATE REQUEST").
        /// </summary>
        public string Build(Func<byte[], byte[]> sign)
        {
            CertificationRequest request = new CertificationRequest(_Info,
                new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance),
                new DerBitString(sign(_Info.GetDerEncoded())));

            return ToPem(new Org.BouncyCastle.Utilities.IO.Pem.PemObject("CERTIFICATE REQUEST", request.GetEncoded()));
        }

        /// <summary>A key, or a PEM object, as PEM text.</summary>
        internal static string ToPem(object obj)
        {
            using (StringWriter sw = new StringWriter())
            {
                PemWriter pemWriter = new PemWriter(sw);
                pemWriter.WriteObject(obj);
                pemWriter.Writer.Flush();
                return sw.ToString();
            }
        }

        /// <summary>
        /// "CN=A, L=B, C=IN" in the given order; a backslash escapes the next character.
        /// </summary>
        private static X509Name GetX509Name(string subjectDN)
        {
            Pkcs11Configuration configuration = new Pkcs11Configuration();
            List<DnEntry> entries = new List<DnEntry>();
            X509NameTokenizer tokenizer = new X509NameTokenizer(subjectDN);
            while (tokenizer.HasMoreTokens())
            {
                string token = tokenizer.NextToken();
                int index = token.IndexOf('=');
                if (index <= 0)
                {
                    throw new ArgumentException("Invalid DN entry: " + token.Trim());
                }

                string name = token.Substring(0, index).Trim();
                DnEntryDefinition definition = configuration.GetEntryDefinitionByName(name);
                if (definition == null)
                {
                    throw new ArgumentException("Unknown DN entry: " + name);
                }

                entries.Add(new DnEntry(definition, Regex.Replace(token.Substring(index + 1).Trim(), @"\\(.)", "$1")));
            }

            if (entries.Count == 0)
            {
                throw new ArgumentException("Empty DN");
            }

            Asn1EncodableVector rdns = new Asn1EncodableVector();
            foreach (DnEntry entry in entries)
            {
                rdns.Add(new DerSet((Asn1Encodable)new DerSequence(new DerObjectIdentifier(entry.Definition.Oid), GetValue(entry))));
            }

            return X509Name.GetInstance(new DerSequence(rdns));
        }

        private static Asn1Encodable GetValue(DnEntry entry)
        {
            switch (entry.Definition.ValueType)
            {
                case DnEntryValueType.PrintableString:
                    return new DerPrintableString(entry.Value, true);
                case DnEntryValueType.TeletexString:
                    return new DerT61String(entry.Value);
                case DnEntryValueType.UniversalString:
                    return new DerUniversalString(new UTF32Encoding(true, false).GetBytes(entry.Value));
                case DnEntryValueType.BmpString:
                    return new DerBmpString(entry.Value);
                default:
                    return new DerUtf8String(entry.Value);
            }
        }
    }
}
