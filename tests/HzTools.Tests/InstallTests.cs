/*
 * Tests the offline path end to end using helpers inherited from AppFolder. Each test publishes
 * packages, writes a catalog describing them, reads it through CatalogClient and installs with
 * ModInstaller into Root. The first test upgrades an installed release; the theories each break
 * one catalog or package rule and assert the exact IOException message. The last test checks that
 * a folder already present is left as it was. InstallFails wraps the failing install, so the
 * failure tests can compare messages and then inspect Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace HzTools.Tests
{
    /// <summary>
    /// The offline job: the catalog folder beside the program read by CatalogClient, and its
    /// packages installed by ModInstaller, joined as MainWindow joins them.
    /// </summary>
    public class InstallTests : AppFolder
    {
        [Fact]
        public async Task InstallsAReleaseAndReplacesItWithTheNewerOne()
        {
            // Release 1.0 holds Mod[0], Mod[1] and an old.pbo that 1.1 lacks. The upgrade must
            // therefore remove a file, not only overwrite files.
            ModRelease first = Publish("1.0", Mod[0], Mod[1], "@HZ_Foo/Addons/old.pbo");
            ModRelease second = Publish("1.1", Mod);
            using (var catalog = new CatalogClient(App))
            {
                // HZTOOLS_MODS_DIR may end in a separator.
                var installer = new ModInstaller(catalog, Root + Path.DirectorySeparatorChar);
                foreach (ModRelease published in new[] { first, second })
                {
                    // Each pass rewrites the catalog to list only this release, so Single()
                    // returns exactly the one just published.
                    WriteCatalog(CatalogJson(published));
                    ModRelease release = (await catalog.ReadModsAsync()).Single();
                    await installer.InstallAsync(release);
                    Assert.Equal(published.Version, installer.ReadInstalled(release).Version);
                }
            }
            // The assertion expects foo.pbo to hold its entry path followed by the version, so it
            // passes only with the 1.1 copy.
            Assert.Equal("@HZ_Foo/Addons/foo.pbo1.1", File.ReadAllText(Path.Combine(Root, "@HZ_Foo", "Addons", "foo.pbo")));
            Assert.False(File.Exists(Path.Combine(Root, "@HZ_Foo", "Addons", "old.pbo")));
            // Root must hold nothing but the mod's own folder after both installs.
            Assert.Equal(new[] { "@HZ_Foo" }, Directory.GetDirectories(Root).Select(Path.GetFileName));
        }

        [Theory]
        [InlineData("Id", "HZ_FOO")]
        [InlineData("Version", "1.2.3.4.5")]
        [InlineData("Sha256", "abc")]
        [InlineData("Package", "HZ_Bar-1.2-000000000000.zip")]
        [InlineData("Size", 134217729L)]
        public async Task CatalogRefusesAnEntryThatBreaksARule(string field, object value)
        {
            // Ids are unique ignoring case; the hash is checked before its first 12 characters
            // name the package; the size is at most 128 MiB.
            var entry = new Dictionary<string, object> { { "Id", "HZ_Bar" }, { "Name", "Bar" }, { "Version", "1.2" }, { "Sha256", new string('a', 64) }, { "Package", "HZ_Bar-1.2-aaaaaaaaaaaa.zip" }, { "Size", 10L } };
            // The first entry is a valid published release. The first read, returning two mods,
            // proves the untouched entry is accepted before one field is broken.
            var mods = new object[] { Publish("1.0", Mod), entry };
            using (var catalog = new CatalogClient(App))
            {
                WriteCatalog(CatalogJson(mods));
                Assert.Equal(2, (await catalog.ReadModsAsync()).Count);
                // Each case changes one field. The Id differs from HZ_Foo only in case; the
                // version has five parts; the hash is three characters; the package name's hash
                // part is all zeros; the size is 134217729, one byte over 128 MiB.
                entry[field] = value;
                string sha = (string)entry["Sha256"];
                // Unless the package name is itself the broken field, it is rebuilt from the new
                // Id, Version and hash prefix, so only the chosen rule fails. For the hash "abc",
                // Math.Min keeps Substring within three characters, giving HZ_Bar-1.2-abc.zip.
                if (field != "Package") { entry["Package"] = entry["Id"] + "-" + entry["Version"] + "-" + sha.Substring(0, Math.Min(12, sha.Length)) + ".zip"; }
                WriteCatalog(CatalogJson(mods));
                Assert.Equal("O catálogo contém um pacote inválido.", (await Assert.ThrowsAsync<IOException>(catalog.ReadModsAsync)).Message);
                // An empty object lists no mods and must be reported with its own message,
                // distinct from the invalid-entry one.
                WriteCatalog("{}");
                Assert.Equal("O catálogo de mods está incompleto.", (await Assert.ThrowsAsync<IOException>(catalog.ReadModsAsync)).Message);
            }
        }

        [Theory]
        [InlineData(1, false, "O pacote chegou incompleto.")]
        [InlineData(-1, false, "O tamanho do pacote difere do catálogo.")]
        [InlineData(0, true, "A verificação SHA-256 falhou. O pacote não foi instalado.")]
        public async Task PackageMustHaveTheCatalogSizeAndHash(int sizeChange, bool corrupt, string message)
        {
            ModRelease release = Publish("1.0", Mod);
            // With +1 the catalog claims one byte more than the file holds, so the download ends
            // short; with -1 the file is larger than claimed; with 0 the size matches and only the
            // hash can fail.
            release.Size += sizeChange;
            if (corrupt)
            {
                byte[] bytes = File.ReadAllBytes(PackagePath(release));
                // Flipping one low bit keeps the length unchanged, so only the SHA-256 check can
                // catch it.
                bytes[bytes.Length / 2] ^= 1;
                File.WriteAllBytes(PackagePath(release), bytes);
            }
            Assert.Equal(message, await InstallFails(release));
            // Nothing is installed and the download's temporary folder is gone.
            Assert.Empty(Directory.GetDirectories(Root));
        }

        /// <summary>
        /// The four packages respectively: put a file under another mod's folder; use a .. segment;
        /// repeat a path that differs only in case; and contain no .pbo at all.
        /// </summary>
        [Theory]
        [InlineData(new[] { "@HZ_Foo/mod.cpp", "@HZ_Foo/Addons/foo.pbo", "@HZ_Bar/mod.cpp" }, "O ZIP contém arquivo fora da pasta do mod.")]
        [InlineData(new[] { "@HZ_Foo/mod.cpp", "@HZ_Foo/Addons/foo.pbo", "@HZ_Foo/Addons/../x.pbo" }, "O ZIP contém um caminho inesperado ou duplicado.")]
        [InlineData(new[] { "@HZ_Foo/mod.cpp", "@HZ_Foo/Addons/foo.pbo", "@HZ_Foo/addons/FOO.pbo" }, "O ZIP contém um caminho inesperado ou duplicado.")]
        [InlineData(new[] { "@HZ_Foo/mod.cpp", "@HZ_Foo/Addons/foo.bisign" }, "O ZIP precisa conter mod.cpp e pelo menos um PBO.")]
        public async Task PackageMustHoldOnlyTheModsOwnFiles(string[] entries, string message)
        {
            Assert.Equal(message, await InstallFails(Publish("1.0", entries)));
            Assert.Empty(Directory.GetDirectories(Root));
        }

        [Fact]
        public async Task RefusesToReplaceAFolderItDidNotMake()
        {
            string folder = Path.Combine(Root, "@HZ_Foo");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "mod.cpp"), "mine");
            Assert.StartsWith("Já existe uma pasta para este mod.", await InstallFails(Publish("1.0", Mod)));
            // Only mod.cpp remains in the folder, so the refusal came before anything was written
            // there.
            Assert.Equal(new[] { "mod.cpp" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        }

        private async Task<string> InstallFails(ModRelease release)
        {
            using (var catalog = new CatalogClient(App))
            {
                // Each call builds a fresh client and installer on the same Root and returns the
                // message of the IOException the install must throw.
                return (await Assert.ThrowsAsync<IOException>(() => new ModInstaller(catalog, Root).InstallAsync(release))).Message;
            }
        }
    }
}
