namespace TokenSigning.Properties {
    /// <summary>
    ///   Lớp tài nguyên được định kiểu mạnh, dùng để tra cứu tài nguyên đã bản địa hóa.
    /// </summary>
    // Class này được tạo tự động bởi lớp StronglyTypedResourceBuilder
    // thông qua một công cụ như ResGen hoặc Visual Studio.
    // Để thêm hoặc loại bỏ một thành viên, hãy chỉnh sửa tệp chỉ .ResX rồi chạy lại ResGen
    // với tùy chọn /str hoặc xây dựng lại dự án VS của bạn.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Trả về thể hiện ResourceManager được lưu trong bộ đệm bởi lớp này.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TokenSigning.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Ghi đè thuộc tính CurrentUICulture của chuỗi luồng hiện tại,
        ///   bằng cách sử dụng Tra cứu trong Bảng này.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap _229_2291765_fast_and_secure_fast_and_secure_icon {
            get {
                object obj = ResourceManager.GetObject("229-2291765_fast-and-secure-fast-and-secure-icon", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap _229_2291765_fast_and_secure_fast_and_secure_icon_removebg_preview {
            get {
                object obj = ResourceManager.GetObject("229-2291765_fast-and-secure-fast-and-secure-icon-removebg-preview", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap _51611792315sngtfygb8p_removebg_preview {
            get {
                object obj = ResourceManager.GetObject("-51611792315sngtfygb8p-removebg-preview", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên biểu tượng có kiểu (Biểu tượng) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Icon ico {
            get {
                object obj = ResourceManager.GetObject("ico", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên biểu tượng có kiểu (Biểu tượng) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Icon ico1 {
            get {
                object obj = ResourceManager.GetObject("ico1", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap line {
            get {
                object obj = ResourceManager.GetObject("line", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap line1 {
            get {
                object obj = ResourceManager.GetObject("line1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap logo {
            get {
                object obj = ResourceManager.GetObject("logo", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap logo_n {
            get {
                object obj = ResourceManager.GetObject("logo-n", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap logo_n1 {
            get {
                object obj = ResourceManager.GetObject("logo-n1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap logo_n2 {
            get {
                object obj = ResourceManager.GetObject("logo-n2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap logo1 {
            get {
                object obj = ResourceManager.GetObject("logo1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap Untitled {
            get {
                object obj = ResourceManager.GetObject("Untitled", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Tra cứu tài nguyên bitmap có kiểu ( &lt;Bitmap&gt;) đã bản địa hóa.
        /// </summary>
        internal static System.Drawing.Bitmap yoursecure_removebg_preview {
            get {
                object obj = ResourceManager.GetObject("yoursecure-removebg-preview", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
