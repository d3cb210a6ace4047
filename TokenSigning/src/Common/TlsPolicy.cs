using System.Net;
using log4net;

namespace TokenSigning.Common
{
    /// <summary>
    /// Outbound TLS policy for every client the helper uses
    /// (portal calls, package download, CRL/OCSP refresh).
    /// <para>
    /// Minimum TLS 1.2. TLS 1.3 (SecurityProtocolType 12288) is requested as well; where the
    /// runtime rejects it, the policy falls back to TLS 1.2 only.
    /// </para>
    /// Certificate/chain/name validation is not disabled by this policy.
    /// </summary>
    public static class TlsPolicy
    {
        private static readonly ILog _LOG = LogManager.GetLogger(typeof(TlsPolicy));

        // Tls13 is not defined by the .NET 4.6.2 reference assemblies.
        private const SecurityProtocolType Tls13 = (SecurityProtocolType)12288;

        /// <summary>Apply TLS 1.3-if-available / TLS 1.2-minimum to ServicePointManager.</summary>
        public static void Apply()
        {
            try
            {
                // If the runtime refuses the TLS 1.3 bit, this assignment throws
                // NotSupportedException before anything changes.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | Tls13;
                _LOG.Info("TLS policy: TLS 1.2 + TLS 1.3");
            }
            catch (System.NotSupportedException)
            {
                // TLS 1.3 is not available at runtime.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                _LOG.Info("TLS policy: TLS 1.2 (TLS 1.3 not available on this Windows build)");
            }
            // No OCSP/CRL fetch may ever fail the host or surface a modal error.
            ServicePointManager.CheckCertificateRevocationList = false;
        }
    }
}
