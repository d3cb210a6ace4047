using System;
using System.Text.RegularExpressions;

namespace TokenSigning.Common
{
    /// <summary>
    /// The PKCS#11 driver name arrives from request JSON. A rooted path would
    /// load an attacker-chosen DLL, so only a simple basename (optionally
    /// with .dll) is accepted; anything with a separator or control
    /// character is refused.
    /// </summary>
    public static class DriverName
    {
        /// <summary>
        /// Dots, slashes, colons and spaces are excluded, so no path can pass. The length of 1 to
        /// 64 applies after ".dll" is stripped.
        /// </summary>
        private static readonly Regex Ok =
            new Regex(@"^[A-Za-z0-9_\-]{1,64}$", RegexOptions.Compiled);

        public static bool IsSafe(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string n = name.Trim();
            // Only one trailing ".dll" is removed, so "a.dll.dll" keeps a dot and is refused.
            if (n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                n = n.Substring(0, n.Length - 4);
            return Ok.IsMatch(n);
        }
    }
}
