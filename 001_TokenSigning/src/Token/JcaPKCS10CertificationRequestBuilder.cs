using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace TokenSigning.Token
{
    /// <summary>
    /// Declares no members, so instances carry no state or behaviour.
    /// </summary>
    class JcaPKCS10CertificationRequestBuilder
    {
    }
}
