namespace HzTools {
    /// <summary>
    /// One release of a mod as the catalog lists it; CatalogClient.ReadModsAsync checks every field.
    /// </summary>
    internal sealed class ModRelease {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public string Package { get; set; }
        public long Size { get; set; }
    }
}
