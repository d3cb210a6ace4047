using System;
using System.IO;
using log4net;
using Newtonsoft.Json;

namespace TokenSigning.Download
{
    /// <summary>One downloaded certificate, as the wizard records it.</summary>
    public class DownloadLogEntry
    {
        public string applicationId { get; set; }
        public string name { get; set; }
        public string certificateType { get; set; }
        public string tokenSerial { get; set; }
        public string tokenLabel { get; set; }
        public string tokenModel { get; set; }
        public string tokenDriver { get; set; }
        public string fipsMethod { get; set; }
        public string fipsVerdict { get; set; }
        public string pfxPath { get; set; }
    }

    /// <summary>
    /// The download history: one JSON line per entry in %LOCALAPPDATA%\TokenSigning\downloads.log,
    /// listed by DownloadHistoryForm.
    /// </summary>
    public static class DownloadLog
    {
        private static readonly ILog _LOG = LogManager.GetLogger(typeof(DownloadLog));

        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TokenSigning", "downloads.log");
            }
        }

        /// <summary>
        /// The wizard appends after the certificate is in place, so a failure to write the history
        /// is only logged.
        /// </summary>
        public static void Append(DownloadLogEntry entry)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath, JsonConvert.SerializeObject(entry) + Environment.NewLine);
            }
            catch (Exception ex)
            {
                _LOG.Error("download history not written: " + ex.Message);
            }
        }
    }
}
