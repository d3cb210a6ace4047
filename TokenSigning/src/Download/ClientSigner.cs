using System;
using System.Security.Cryptography;
using System.Text;

namespace TokenSigning.Download
{
    /// <summary>
    /// Signs portal requests for the three X-ZenraTro-* headers: HMAC-SHA256 under the client key
    /// over method, path, timestamp, nonce and the SHA-256 of the body ("" for GET), one per line.
    /// </summary>
    public class ClientSigner
    {
        public class Headers
        {
            public string timestamp { get; set; }
            public string nonce { get; set; }
            public string signature { get; set; }
        }

        public static Headers Sign(string method, string path, string body)
        {
            // Unix seconds; the portal refuses a timestamp that is not fresh.
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string nonce = Guid.NewGuid().ToString("N");
            string text = method + "\n" + path + "\n" + timestamp + "\n" + nonce + "\n" + PortalClient.Sha256Hex(body ?? "");
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ClientKeyMaterial.Value)))
            {
                byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
                return new Headers
                {
                    timestamp = timestamp,
                    nonce = nonce,
                    signature = BitConverter.ToString(mac).Replace("-", "").ToLowerInvariant()
                };
            }
        }

        /// <summary>False while the build still carries an empty or placeholder key.</summary>
        public static bool KeyConfigured()
        {
            return !string.IsNullOrEmpty(ClientKeyMaterial.Value) && ClientKeyMaterial.Value != "CLIENT_KEY_PLACEHOLDER";
        }
    }
}
