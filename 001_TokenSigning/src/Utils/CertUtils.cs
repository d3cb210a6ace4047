// SKELETON
using System;
using System.Security.Cryptography.X509Certificates;
namespace TokenSigning.Utils
{
    public class CertUtils
    {
        public X509Certificate2 GetCertificate(string serial, out int status, string keyUsages, string alternativeName) { throw new NotImplementedException(); }
    }
}
