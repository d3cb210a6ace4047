using System.Text.RegularExpressions;

namespace TokenSigning.Common
{
    /// <summary>Mask obvious secrets / bulky key material before they hit logs.</summary>
    public static class LogRedactor
    {
        // sensitive JSON object-members (pin/password/passphrase) such as "pin":"1234",
        // whitespace-tolerant and case-insensitive (applies to any pinType, any field order)
        private static readonly Regex Secret = new Regex(
            "(\"(?:pin|passphrase|password|pass|otp|privateKey|private_key|p12|pfx|key)\"\\s*:\\s*\")([^\"]*)(\")",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex Pem = new Regex(
            @"-----BEGIN [A-Z ]*PRIVATE KEY-----.*?-----END [A-Z ]*PRIVATE KEY-----",
            RegexOptions.Compiled | RegexOptions.Singleline);

        public static string Redact(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The key and quotes are kept and only the value is masked: "pin":"1234" becomes
            // "pin":"***". Masking stops at the first quote, so a value with an escaped quote is
            // only partly hidden.
            s = Secret.Replace(s, m => m.Groups[1].Value + "***" + m.Groups[3].Value);
            s = Pem.Replace(s, "-----PRIVATE KEY REDACTED-----");
            // Truncation runs after redaction, and the reported count is the length before
            // cutting.
            if (s.Length > 4000) s = s.Substring(0, 4000) + "...(" + s.Length + " chars)";
            return s;
        }
    }
}
