using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace HzTools.Tests
{
    /// <summary>
    /// A temporary folder laid out as beside HzTools.exe (catalog/, catalog/packages/), with a
    /// mods folder in it, deleted after each test.
    /// </summary>
    public abstract class AppFolder : IDisposable
    {
        protected static readonly string[] Mod = { "@HZ_Foo/mod.cpp", "@HZ_Foo/Addons/foo.pbo" };
        protected readonly string App = Path.Combine(Path.GetTempPath(), "hztools-" + Guid.NewGuid().ToString("N"));
        protected readonly string Root;

        protected AppFolder()
        {
            Root = Path.Combine(App, "Mods");
            Directory.CreateDirectory(Path.Combine(App, "catalog", "packages"));
        }

        public void Dispose()
        {
            Directory.Delete(App, true);
        }

        /// <summary>
        /// Zips the entries (each holding its own name and the version) into catalog/packages and
        /// returns the release of HZ_Foo that names it, with its real size and SHA-256.
        /// </summary>
        internal ModRelease Publish(string version, params string[] entries)
        {
            byte[] bytes;
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (string entry in entries)
                    {
                        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) { writer.Write(entry + version); }
                    }
                }
                bytes = memory.ToArray();
            }
            string sha;
            using (SHA256 hash = SHA256.Create()) { sha = string.Concat(hash.ComputeHash(bytes).Select(b => b.ToString("x2"))); }
            var release = new ModRelease { Id = "HZ_Foo", Name = "Foo", Version = version, Sha256 = sha, Size = bytes.Length };
            release.Package = "HZ_Foo-" + version + "-" + sha.Substring(0, 12) + ".zip";
            File.WriteAllBytes(PackagePath(release), bytes);
            return release;
        }

        internal string PackagePath(ModRelease release)
        {
            return Path.Combine(App, "catalog", "packages", release.Package);
        }

        internal static string CatalogJson(params object[] mods)
        {
            return new JavaScriptSerializer().Serialize(new { Mods = mods });
        }

        internal void WriteCatalog(string json)
        {
            File.WriteAllText(Path.Combine(App, "catalog", "catalog.json"), json);
        }
    }
}
