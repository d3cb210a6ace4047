/*
 * Response carrying a numeric code, a data string and error text.
 */
namespace TokenSigning.Common
{
    public class TSReponse
    {
        public TSReponse() { }
        public int code { get; set; }
        public string data { get; set; }
        public string error { get; set; }
    }
}
