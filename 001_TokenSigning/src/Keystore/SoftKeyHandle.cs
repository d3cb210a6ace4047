// SKELETON
using System;
using TokenSigning.Common;
namespace TokenSigning.Keystore
{
    public class SoftKeyHandle
    {
        public TSResponseSoftKey GenerateKeyPair(string subjectDN) { throw new NotImplementedException(); }
        public TSReponse ImportCertificate(string keyID, string certBase64, string certCA) { throw new NotImplementedException(); }
    }
}
