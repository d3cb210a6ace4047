namespace TokenSigning.Common
{
    /// <summary>
    /// Only error and success exist here, so callers can test the sign of the value; a new negative
    /// code would read as an error.
    /// </summary>
    enum RESPONSE_CODE
    {
        error = -1,
        success = 1
    }
    /// <summary>
    /// Signing results share error and success values with RESPONSE_CODE, while zero marks invalid
    /// input rather than failure.
    /// </summary>
    enum SIG_RESPONSE_CODE
    {
        error = -1,
        /// <summary>
        /// Tham số đầu vào không hợp lệ.
        /// </summary>
        parameters_invalid = 0,
        success = 1,
        /// <summary>
        /// Huỷ bỏ yêu cầu ký của người dùng.
        /// </summary>
        user_cancel = 2,
        /// <summary>
        /// Không tìm thấy chứng thư số.
        /// </summary>
        not_found_cert = 3,
        /// <summary>
        /// Không tìm thấy key trên token. // private key
        /// </summary>
        private_key_not_exsit = 4,
        /// <summary>
        /// Ký thất bại, mã lỗi CKR_ERROR.
        /// </summary>
        failed = 5,
        /// <summary>
        /// Có lỗi xảy ra.
        /// </summary>
        can_not_load_document = 6
    }
    /// <summary>
    /// Zero means no key was found, so a default-initialized field reads as keyNotFound.
    /// </summary>
    public enum KEY_CODE
    {
        keyNotFound = 0,
        keyGood = 1,
        keyInvalid = 2,
        keyExpired = 3,
        keyNotYetValid = 4
    }
}
