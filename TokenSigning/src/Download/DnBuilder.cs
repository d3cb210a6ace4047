using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TokenSigning.Download
{
    /// <summary>
    /// The subject DN of a new key's CSR, from the portal's enrolment details, with attribute
    /// names Pkcs11Configuration knows (CN, L, ST, postalCode, C).
    /// </summary>
    public static class DnBuilder
    {
        public static string Build(JObject enrolment)
        {
            var parts = new List<string>();
            Add(parts, "CN", enrolment.Value<string>("common_name"));
            Add(parts, "L", enrolment.Value<string>("city"));
            Add(parts, "ST", enrolment.Value<string>("state"));
            Add(parts, "postalCode", enrolment.Value<string>("postal_code"));
            Add(parts, "C", "IN");
            return string.Join(",", parts);
        }

        // An empty field is left out rather than sent as an empty attribute.
        private static void Add(List<string> parts, string name, string value)
        {
            value = (value ?? "").Trim();
            if (value.Length > 0) parts.Add(name + "=" + value);
        }
    }
}
