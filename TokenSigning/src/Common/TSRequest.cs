/*
 * Incoming request: a numeric function identifier, key and data strings, and a JSON options
 * object, all settable.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
namespace TokenSigning.Common

{
    public class TSRequest
    {
        public TSRequest() { }
        public int functionID {
            get; set;
        }
        public string key
        {
            get; set;
        }
        public string data
        {
            get; set;
        }
        public JObject options
        {
            get; set;
        }
    }
}
