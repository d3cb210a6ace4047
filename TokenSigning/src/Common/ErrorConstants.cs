namespace TokenSigning.Common
{
    public class ErrorConstants
    {
        public enum ErrorCode
        {
            UNDEFINED_ERROR = -1,
            NO_ERROR = 1,
            LICENSE_KEY_NOT_FOUND = 2,
            KEY_INVALID = 3,
            LICENSE_EXPIRED = 4,
            LICENSE_NOT_YET_VALID = 5,
            LICENSE_KEY = 6
        }
    }
}
