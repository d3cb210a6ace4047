using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using log4net;

namespace TokenSigning.Download
{
    /// <summary>
    /// Authenticode check of this utility and of downloaded installers: the file carries a
    /// signature, its signer's subject names the publisher and the signer's chain builds.
    /// </summary>
    public static class ClientIntegrity
    {
        private static readonly ILog _LOG = LogManager.GetLogger(typeof(ClientIntegrity));

        /// <summary>Why the last VerifyFile failed; "" after a pass.</summary>
        public static string LastReason { get; private set; }

        public static bool VerifyFile(string path, string publisher)
        {
            X509Certificate2 signer;
            try
            {
                signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (Exception ex)
            {
                return Fail(Path.GetFileName(path) + " carries no Authenticode signature", ex.Message);
            }
            if (signer.Subject.IndexOf(publisher, StringComparison.OrdinalIgnoreCase) < 0)
                return Fail(Path.GetFileName(path) + " is signed by '" + signer.Subject + "', not by " + publisher, null);
            using (var chain = new X509Chain())
            {
                if (!chain.Build(signer))
                {
                    string status = chain.ChainStatus.Length > 0 ? chain.ChainStatus[0].StatusInformation : "";
                    return Fail("the signer's certificate chain does not build", status);
                }
            }
            LastReason = "";
            return true;
        }

        /// <summary>VerifyFile of the running TokenSigning.exe with the publisher JalteRex.</summary>
        public static bool IsGenuine()
        {
            return VerifyFile(Assembly.GetExecutingAssembly().Location, "JalteRex");
        }

        private static bool Fail(string reason, string detail)
        {
            LastReason = reason;
            _LOG.Warn("integrity check failed: " + reason + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
            return false;
        }
    }
}
