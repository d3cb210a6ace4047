// SKELETON
using System;
using System.Collections.Generic;
using TokenSigning.Common;
namespace TokenSigning.Token
{
    public class TokenHandle
    {
        public List<TkInfo> GetListTokenInfo(string dllList) { throw new NotImplementedException(); }
        public TSReponse GenerateKeyPair(string dllName, string tokenSerial, string userName) { throw new NotImplementedException(); }
        public TSReponse ImportCertificate(string dllName, string tokenSerial, string certBase64, string certCA) { throw new NotImplementedException(); }
    }
}
