// SKELETON
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using TokenSigning.Token;
namespace TokenSigning.Download
{
    public class ClientSigner
    {
        public class Headers { public string timestamp { get; set; } public string nonce { get; set; } public string signature { get; set; } }
        public static Headers Sign(string method, string path, string body) { throw new NotImplementedException(); }
        public static bool KeyConfigured() { throw new NotImplementedException(); }
    }
    public static class ClientIntegrity
    {
        public static string LastReason { get; private set; }
        public static bool VerifyFile(string path, string publisher) { throw new NotImplementedException(); }
        public static bool IsGenuine() { throw new NotImplementedException(); }
    }
    public class UpdateManifest
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public string notes { get; set; }
        public bool mandatory { get; set; }
    }
    public static class Branding
    {
        public static readonly Color Navy = Color.FromArgb(20, 80, 122);
        public static readonly Color Accent = Color.FromArgb(0, 120, 212);
        public static readonly Color Muted = Color.FromArgb(96, 104, 116);
        public static readonly Color Good = Color.FromArgb(22, 128, 60);
        public static readonly Color Bad = Color.FromArgb(196, 43, 43);
        public static Panel Header(string title, out Label utility, int width) { throw new NotImplementedException(); }
        public static Control Footer() { throw new NotImplementedException(); }
    }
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
    public static class DownloadLog
    {
        public static void Append(DownloadLogEntry entry) { throw new NotImplementedException(); }
    }
    public class DownloadHistoryForm : Form { }
    public static class TokenPolicy
    {
        public static string DllList = "";
        public class Family { public string Name { get; set; } public string Key { get; set; } }
        public class Decision
        {
            public bool Allowed { get; set; }
            public Family Family { get; set; }
            public string Reason { get; set; }
            public string Method { get; set; }
            public string Fips { get; set; }
            public string Raw { get; set; }
        }
        public static Decision Evaluate(TkInfo token, TokenSigningHandler handler) { throw new NotImplementedException(); }
    }
    public static class DnBuilder
    {
        public static string Build(JObject enrolment) { throw new NotImplementedException(); }
    }
}
