/*
 * Extends the response with key identifier, private key and public key strings.
 */
namespace TokenSigning.Common
{
    public class TSResponseSoftKey : TSReponse
    {
        public TSResponseSoftKey() { }
        public string keyID { get; set; }
        public string privateKey { get; set; }
        public string publicKey { get; set; }
    }
}
