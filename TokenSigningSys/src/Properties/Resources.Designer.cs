namespace TokenSigningSys.Properties {
    /// <summary>
    ///   The tray icon of TokenSigningSys, read from Resources.resx.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("TokenSigningSys.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static System.Drawing.Icon ico {
            get {
                return ((System.Drawing.Icon)(ResourceManager.GetObject("ico")));
            }
        }
    }
}
