/*
 * Builds CMS/PKCS#7 SignedData messages for signatures made with a certificate's RSA key. The
 * instance method sign is the path PDFSigner uses. It signs a caller-supplied SHA-256 hash
 * directly with the .NET RSA key. It then hands the finished signature to CreateCmsSignedData,
 * which wraps it through PreComputedSigner and PreComputedStreamCalculator so that BouncyCastle
 * emits that fixed value instead of signing again. The static helpers instead give a BouncyCastle
 * private key to CmsSignedDataGenerator, which hashes the supplied bytes and signs them itself.
 * GetKeyPair converts an RSA certificate key into a BouncyCastle key pair for SignWithHash2.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace TokenSigning.Signature
{
    public class CmsSignerWithHash
    {
        public byte[] sign(byte[] dataHash, byte[] certBytes, X509Certificate2 x509Cert)
        {
            // certBytes is parsed separately from x509Cert, and the parsed certificate is the one
            // embedded in the CMS output and named as signer. It must therefore be the same
            // certificate whose private key signs below.
            X509Certificate signerCertificate = new X509CertificateParser().ReadCertificate(certBytes);

            // SignHash treats dataHash as an already computed SHA-256 digest and does not hash it
            // again. The SHA256 and PKCS#1 v1.5 choice must match the sha256WithRSAEncryption
            // identifier that PreComputedSigner reports.
            byte[] signature = x509Cert.GetRSAPrivateKey().SignHash(
                dataHash,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1
            );

            return CreateCmsSignedData(dataHash, signerCertificate, signature);


        }


        public static byte[] SignWithHash(byte[] precomputedHash, X509Certificate2 certificate, string digestOid)
        {
            if (!certificate.HasPrivateKey)
            {
                throw new InvalidOperationException("The certificate does not have a private key.");
            }

            // Converts the .NET certificate into BouncyCastle form so it can be named as signer
            // and added to the certificate store of the message.
            X509Certificate signerCertificate = DotNetUtilities.FromX509Certificate(certificate);

            // certificate.PrivateKey must be a key type that DotNetUtilities.GetKeyPair can
            // convert. SignWithHash2 takes the RSA-specific route through GetKeyPair instead.
            AsymmetricKeyParameter privateKey = DotNetUtilities.GetKeyPair(certificate.PrivateKey).Private;

            // Create CMS/PKCS#7 SignedData
            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            // digestOid chooses the digest the generator applies to the content. Because
            // precomputedHash is hashed as given, the signed digest is the hash of these bytes,
            // not the bytes themselves.
            generator.AddSigner(privateKey, signerCertificate, digestOid);
            generator.AddCertificates(CollectionUtilities.CreateStore(new[] { signerCertificate }));

            CmsProcessableByteArray hashContent = new CmsProcessableByteArray(precomputedHash);
            // Passing true embeds precomputedHash as the encapsulated content, so the output
            // carries both the bytes and their signature.
            byte[] cmsSignature = generator.Generate(hashContent, true).GetEncoded();

            return cmsSignature;
        }

        public static AsymmetricCipherKeyPair GetKeyPair(X509Certificate2 certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException("certificate");

            if (!certificate.HasPrivateKey)
            {
                throw new InvalidOperationException("The certificate does not have a private key.");
            }

            // GetRSAPrivateKey returns null when the key is not RSA, which is why only RSA
            // certificates get past this check.
            var rsa = certificate.GetRSAPrivateKey();
            if (rsa == null)
            {
                throw new InvalidOperationException("Only RSA private keys are supported.");
            }

            AsymmetricKeyParameter privateKey = DotNetUtilities.GetRsaKeyPair(rsa).Private;

            // The public half comes from the certificate's public key and the private half from
            // the converted RSA key, so both halves describe the same certificate.
            return new AsymmetricCipherKeyPair(DotNetUtilities.GetRsaPublicKey(certificate.GetRSAPublicKey()), privateKey);
        }
        public static byte[] SignWithHash2(byte[] precomputedHash, X509Certificate2 certificate, string digestOid)
        {
            if (!certificate.HasPrivateKey)
            {
                throw new InvalidOperationException("The certificate does not have a private key.");
            }

            X509Certificate signerCertificate = DotNetUtilities.FromX509Certificate(certificate);

            AsymmetricKeyParameter privateKey = GetKeyPair(certificate).Private;

            // Create CMS/PKCS#7 SignedData
            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            // Apart from the key conversion through GetKeyPair, the message is built exactly as in
            // SignWithHash: the content is digested with digestOid, the signer certificate is
            // added and the content is embedded.
            generator.AddSigner(privateKey, signerCertificate, digestOid);
            generator.AddCertificates(CollectionUtilities.CreateStore(new[] { signerCertificate }));

            CmsProcessableByteArray hashContent = new CmsProcessableByteArray(precomputedHash);
            byte[] cmsSignature = generator.Generate(hashContent, true).GetEncoded();

            return cmsSignature;
        }

        public static byte[] CreateSignedData(byte[] dataToSign, AsymmetricKeyParameter privateKey, X509Certificate signerCertificate)
        {
            // Create attribute table with message digest
            Asn1EncodableVector attributes = new Asn1EncodableVector();

            // Add message digest attribute
            attributes.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.MessageDigest,
                new DerSet(new DerOctetString(dataToSign))
            ));

            // Create attribute table generator
            var attributeTableGen = new DefaultSignedAttributeTableGenerator(
                new Org.BouncyCastle.Asn1.Cms.AttributeTable(attributes)
            );

            // Create CMS signed data generator
            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();

            // Add signer information
            generator.AddSigner(
                privateKey,
                signerCertificate,
                CmsSignedDataGenerator.DigestSha256
            );

            // Add signer certificate
            var certList = CollectionUtilities.CreateStore(new[] { signerCertificate });
            generator.AddCertificates(certList);

            // Create CMS content and generate signature
            CmsProcessableByteArray content = new CmsProcessableByteArray(dataToSign);
            // The digest is SHA-256 over dataToSign, and the content is embedded because true is
            // passed.
            CmsSignedData signedData = generator.Generate(content, true);

            return signedData.GetEncoded();
        }
        /// <summary>
        /// Packages a signature already computed outside BouncyCastle. SetDirectSignature(true)
        /// leaves the signer info without signed attributes, so the signature value must be over
        /// precomputedHash itself, as sign produces it.
        /// </summary>
        private static byte[] CreateCmsSignedData(byte[] precomputedHash, X509Certificate signerCertificate, byte[] signature)
        {
            // Create a CmsSignedDataGenerator
            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();

            // Build the signer info from the precomputed signature; it covers the hash itself, so
            // the signer info carries no signed attributes
            SignerInfoGenerator sigGen = new SignerInfoGeneratorBuilder().SetDirectSignature(true)
                       .Build(new PreComputedSigner(signature), signerCertificate);
            generator.AddSignerInfoGenerator(sigGen);
            // Add signer certificate
            var certList = CollectionUtilities.CreateStore(new[] { signerCertificate });
            generator.AddCertificates(certList);

            // Create CMS content with the hash
            CmsProcessableByteArray content = new CmsProcessableByteArray(precomputedHash);

            // Generate the signed data
            CmsSignedData signedData = generator.Generate(content, false);

            // Generate was called with false, so the content is detached. The output holds the
            // certificate and signature but not precomputedHash, and a verifier must supply the
            // hash bytes separately.
            return signedData.GetEncoded();

        }

    }
    /// <summary>
    /// A signature factory that performs no signing: it reports a fixed algorithm and hands back
    /// the signature it was built with.
    /// </summary>
    internal class PreComputedSigner : ISignatureFactory
    {
        private readonly byte[] _signature;

        public PreComputedSigner(byte[] signature)
        {
            _signature = signature;
        }
        /// <summary>
        /// Declares sha256WithRSAEncryption with NULL parameters. This must agree with the SHA256
        /// and PKCS#1 settings used in sign, or verifiers will check with the wrong algorithm.
        /// </summary>
        public object AlgorithmDetails => new AlgorithmIdentifier(
            PkcsObjectIdentifiers.Sha256WithRsaEncryption,
            DerNull.Instance
        );
        public IStreamCalculator<IBlockResult> CreateCalculator()
        {
            return new PreComputedStreamCalculator(_signature);
        }
    }
    internal class PreComputedStreamCalculator : IStreamCalculator<IBlockResult>
    {
        private readonly MemoryStream _stream;
        private readonly byte[] _signature;

        public PreComputedStreamCalculator(byte[] signature)
        {
            _signature = signature;
            _stream = new MemoryStream();
        }

        public Stream Stream => _stream;

        /// <summary>
        /// Bytes the generator writes to Stream are collected but never read, so this always
        /// returns the stored signature whatever was written.
        /// </summary>
        public IBlockResult GetResult()
        {
            return new SimpleBlockResult(_signature);
        }
    }
}
