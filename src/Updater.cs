namespace GhostSentinel
{
    public class DownloadInfo { public string name; public string sha256; public long bytes; }
    public class FileEntry
    {
        public string file;
        public string sha256;
        public long bytes;
        public DownloadInfo download;
    }
    public class Manifest
    {
        public int schema;
        public string version;
        public string minimumUpdaterVersion;
        public FileEntry[] files;
        public FileEntry[] baseClientDependencies;
    }
    public class SavedFile { public string file; public string sha256; public bool existed; }
    /// <summary>
    /// Journal entries pair each saved file path with a hash and an existed flag.
    /// </summary>
    public class Journal
    {
        public string root;
        public string folder;
        public SavedFile[] entries;
    }
    public class CheckResult
    {
        public string signedMetadata;
        public Manifest manifest;
        public FileEntry[] changed;
    }
    public class ProgressInfo
    {
        public string title, detail;
        public int percent;
        /// <summary>
        /// The constructor order is title, percent, detail, which differs from the field order.
        /// Swapping the two strings still compiles.
        /// </summary>
        public ProgressInfo(string t, int p, string d) { title = t; percent = p; detail = d; }
    }

}
