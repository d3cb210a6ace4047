/*
 * Lists the ASN.1 string types a distinguished-name entry value can be encoded as.
 */
using Net.Pkcs11Interop.LowLevelAPI40;
using Org.BouncyCastle.Asn1.X509;
using System.Security.Cryptography.X509Certificates;

namespace TokenSigning.Token
{
    public enum DnEntryValueType
    {
        TeletexString,
        PrintableString,
        UniversalString,
        Utf8String,
        BmpString
    }
}
