namespace HzTools {
    /// <summary>
    /// Read from hztools.json beside the program; without that file the client works offline.
    /// </summary>
    internal sealed class AppSettings {
        public string ServerUrl { get; set; }
    }
}
