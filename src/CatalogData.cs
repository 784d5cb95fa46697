using System.Collections.Generic;

namespace HzTools {
    /// <summary>
    /// The catalog as read from catalog/catalog.json or from the service's v1/catalog.
    /// </summary>
    internal sealed class CatalogData {
        public List<ModRelease> Mods { get; set; }
    }
}
