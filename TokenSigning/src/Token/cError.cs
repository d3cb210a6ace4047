namespace TokenSigning.Token
{
    /// <summary>
    /// Zero is Error, so an unset TkErrorCode reads as a failure, not success.
    /// </summary>
    public enum TkErrorCode
    {
        /// <summary>
        /// Lỗi.
        /// </summary>
        Error = 0,

        /// <summary>
        /// Thành công.
        /// </summary>
        Success = 1,

        /// <summary>
        /// Không tìm thấy file dll của token.
        /// </summary>
        NotFoundDllFile = 2,

        /// <summary>
        /// Không tìm thấy token.
        /// </summary>
        NotFoundToken = 3,

        /// <summary>
        /// Sinh cặp khóa thất bại.
        /// <summary>
        GenKeyFailed = 4,

        /// <summary>
        /// Tạo CSR thất bại.
        /// <summary>
        GenCSRFailed = 5,

        /// <summary>
        /// Huỷ bỏ yêu cầu của người dùng.
        /// <summary>
        UserCancel = 6
    }

    /// <summary>
    /// Values overlap TkErrorCode only for Error and Success; UserCancel is 4 here but 6 there, so
    /// cast by name, not number.
    /// </summary>
    public enum TkImportCertCode
    {
        /// <summary>
        /// Lỗi.
        /// </summary>
        Error = 0,

        /// <summary>
        /// Thành công.
        /// </summary>
        Success = 1,

        /// <summary>
        /// Chứng thư số không hợp lệ.
        /// <summary>
        CertInvalid = 2,

        /// <summary>
        /// Import chứng thư số thất bại.
        /// <summary>
        ImportCertFailed = 3,

        /// <summary>
        /// Huỷ bỏ yêu cầu của người dùng.
        /// <summary>
        UserCancel = 4,

    }
}
