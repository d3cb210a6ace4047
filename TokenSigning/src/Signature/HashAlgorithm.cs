/*
 * Names two digest choices; inside this namespace it hides the imported
 * System.Security.Cryptography.HashAlgorithm.
 */
using TokenSigning.Token;
using Org.BouncyCastle.X509;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using TokenSigning.Common;

namespace TokenSigning.Signature
{
    public enum HashAlgorithm
    {
        SHA1,
        SHA256
    }
}
