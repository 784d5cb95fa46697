/*
 * Holds the id, version and SHA-256 recorded for an installed mod release.
 */
namespace HzTools {
    internal sealed class InstalledRelease {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Sha256 { get; set; }
    }
}
