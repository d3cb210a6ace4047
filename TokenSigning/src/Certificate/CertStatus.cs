namespace TokenSigning.Certificate
{
    public enum CERTIFICATE_STATUS { GOOD, EXPIRED, NOT_YET_VALID, REVOKED, UNKNOWN, CERT_NOT_TRUSTED, NOT_KEY_USAGE }
    public enum VALIDATE_CERT_OPTION { NOT_USE, USE_OCSP, USE_CRL }
    public enum CRLCertStatus { UNREVOKED, REVOKED, UNKNOWN }
    public enum OcspCertStatus { GOOD, REVOKED, UNKNOWN }
    public class VerifyResult
    {
        public string certificate { get; set; }
        public string serialNumber { get; set; }
        public string validFrom { get; set; }
        public string validTo { get; set; }
        public string thumbprint { get; set; }
        public CERTIFICATE_STATUS certStatus { get; set; }
    }
}
