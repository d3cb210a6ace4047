using Newtonsoft.Json.Linq;
using TokenSigning.Token;

namespace TokenSigning.Download
{
    /// <summary>
    /// Which USB tokens may receive a certificate: the handler's getFipsVersion rule for the
    /// token's vendor decides.
    /// </summary>
    public static class TokenPolicy
    {
        /// <summary>One PKCS#11 driver per vendor that GetFipsVersion recognises: Hypersecu,
        /// Precision InnaIT, Longmai mToken, Watchdata ProxKey.</summary>
        public static string DllList = "eps2003csp11.dll,InnaITPKCS11.dll,CryptoIDA_pkcs11.dll,SignatureP11.dll";

        public class Family
        {
            public string Name { get; set; }
            /// <summary>Product key sent to the portal as token_name.</summary>
            public string Key { get; set; }
        }

        public class Decision
        {
            public bool Allowed { get; set; }
            public Family Family { get; set; }
            public string Reason { get; set; }
            public string Method { get; set; }
            public string Fips { get; set; }
            public string Raw { get; set; }
        }

        public static Decision Evaluate(TkInfo token, TokenSigningHandler handler)
        {
            var args = new JObject();
            args["dllName"] = token.DllName;
            // GetFipsVersion strips the padding of both serials before it compares them.
            args["tokenSerial"] = token.SerialNumber;
            var rsp = handler.GetFipsVersion(args);
            if (rsp.code != 1)
                return new Decision { Allowed = false, Reason = rsp.error, Method = "none", Fips = "unknown", Raw = rsp.error ?? "" };

            var j = JObject.Parse(rsp.data);
            var d = new Decision
            {
                Allowed = j.Value<bool?>("allowed") ?? false,
                Method = j.Value<string>("method") ?? "none",
                Fips = j.Value<string>("fips") ?? "unknown",
                Raw = j.Value<string>("raw") ?? ""
            };
            string vendor = j.Value<string>("vendor") ?? "unknown";
            string model = j.Value<string>("model") ?? "";
            // The key is the vendor rule's name, e.g. "proxkey" for "proxkey-serial-rule".
            if (vendor != "unknown")
                d.Family = new Family { Name = (vendor + " " + model).Trim(), Key = d.Method.Split('-')[0] };
            d.Reason = d.Allowed ? "FIPS " + d.Fips + " — allowed" : d.Raw;
            return d;
        }
    }
}
