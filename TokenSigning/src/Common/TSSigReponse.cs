/*
 * Response with only a numeric code and a data string.
 */
namespace TokenSigning.Common
{
    public class TSSigReponse
    {
        public TSSigReponse() { }
        public int code { get; set; }
        public string data { get; set; }
    }
}
