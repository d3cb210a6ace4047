namespace TokenSigning.Download
{
    /// <summary>The update server's manifest (see AutoUpdater).</summary>
    public class UpdateManifest
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public string notes { get; set; }
        public bool mandatory { get; set; }
    }
}
