/*
 * Plain data holder for certificate details kept as strings: serial, subject and issuer common
 * names, validity bounds, organization, unit, thumbprint and two base64 fields; nothing is parsed
 * or checked here.
 */
namespace TokenSigning.Certificate
{
    public class CertificateInfo
    {
        public CertificateInfo() { }

        public CertificateInfo(string serial, string base64, string subjectCN, string issuerCN, string notBefore, string notAfter)
        {
            this.serial = serial;
            this.base64 = base64;
            this.subjectCN = subjectCN;
            this.issuerCN = issuerCN;
            this.notBefore = notBefore;
            this.notAfter = notAfter;
        }

        /// <summary>
        /// Chains to the full constructor with base64 null; subjectO, subjectOU, thumbprint and
        /// certBase64 stay null unless set through their setters.
        /// </summary>
        public CertificateInfo(string serial, string subjectCN, string issuerCN, string notBefore, string notAfter)
            : this(serial, null, subjectCN, issuerCN, notBefore, notAfter)
        {
        }

        public string serial { get; set; }
        public string base64 { get; set; }
        public string subjectCN { get; set; }
        public string issuerCN { get; set; }
        public string notBefore { get; set; }
        public string notAfter { get; set; }
        public string subjectO { get; set; }
        public string subjectOU { get; set; }
        public string thumbprint { get; set; }
        public string certBase64 { get; set; }
    }
}
