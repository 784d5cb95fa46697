/*
 * Installs mod release packages under Root as folders named "@" plus the release id, and reports
 * which installed releases are intact. InstallAsync holds an exclusive lock file in Root and
 * downloads the package into a uniquely named temporary folder. It checks the package's SHA-256,
 * extracts only expected paths and writes a JSON receipt. It then swaps the result into place,
 * keeping the old folder as ".previous-" plus id until the swap succeeds. The receipt marks
 * folders this class made, and a folder without a valid one is never replaced. A reparse point on
 * any checked path aborts the operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace HzTools {
    internal sealed class ModInstaller {
        /// <summary>
        /// File name of the receipt, written into each extracted folder before that folder is moved
        /// into place.
        /// </summary>
        const string Receipt = ".hztools-release.json";
        readonly CatalogClient catalog;
        public string Root { get; private set; }

        public ModInstaller(CatalogClient catalog, string root) {
            // Root is stored as a full path, so the mod, backup and temp paths built from it are
            // absolute and DeleteTree can compare parent folders against it.
            this.catalog = catalog; Root = Path.GetFullPath(Path.Combine(root, "."));
        }
        public string ModFolder(ModRelease release) {
            return Path.Combine(Root, "@" + release.Id);
        }

        /// <summary>
        /// Returns the receipt only when the folder has a valid receipt for this id, a mod.cpp, an
        /// Addons folder that is not a reparse point, and at least one .pbo directly in Addons;
        /// otherwise it returns null.
        /// </summary>
        public InstalledRelease ReadInstalled(ModRelease release) {
            string destination = ModFolder(release);
            try {
                if (!Directory.Exists(destination) || !File.Exists(Path.Combine(destination, Receipt))) {
                    return null;
                }
                // An invalid receipt throws IOException here, and the catch below turns that into
                // null, the same as for missing or unreadable files.
                InstalledRelease receipt = ReadReceipt(destination, release.Id);
                string addons = Path.Combine(destination, "Addons");
                if (!File.Exists(Path.Combine(destination, "mod.cpp")) || !Directory.Exists(addons)) {
                    return null;
                }
                RejectLink(addons);
                return Directory.EnumerateFiles(addons, "*.pbo").Any() ? receipt : null;
            }
            catch (IOException) {
                return null;
            }
            catch (UnauthorizedAccessException) {
                return null;
            }
            catch (ArgumentException) {
                return null;
            }
            catch (InvalidOperationException) {
                return null;
            }
        }
        public async Task InstallAsync(ModRelease release) {
            // Root is created first because the lock file and the temp folder live inside it, and
            // it is checked for a reparse point before anything is written there.
            Directory.CreateDirectory(Root);
            RejectLink(Root);
            string destination = ModFolder(release);
            string backup = Path.Combine(Root, ".previous-" + release.Id);
            string temp = Path.Combine(Root, ".install-" + Guid.NewGuid().ToString("N"));
            // FileShare.None makes a second install on the same Root fail to open the lock until
            // this stream is disposed, which happens only after the temp folder is cleaned; the
            // stream stays open across the await below.
            using (FileStream operationLock = new FileStream(Path.Combine(Root, ".hztools.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                // A leftover backup means an earlier swap stopped midway, so it is restored or
                // discarded before the existing folder is inspected.
                RecoverPrevious(destination, backup, release.Id);
                if (Directory.Exists(destination)) {
                    // Throws if a folder with this name exists without a valid receipt, so such a
                    // folder is left alone and nothing is downloaded.
                    ReadReceipt(destination, release.Id);
                }

                // temp sits directly under Root, which DeleteTree requires when the finally block
                // removes it.
                Directory.CreateDirectory(temp);
                try
                {
                    string zip = Path.Combine(temp, "package.zip");
                    await catalog.CopyPackageAsync(release, zip).ConfigureAwait(false);
                    // The hash is checked before extraction, so a mismatched download never
                    // reaches the mod folder.
                    VerifyHash(zip, release.Sha256);
                    string extracted = Path.Combine(temp, "ready");
                    ExtractMod(zip, extracted, release.Id);
                    InstalledRelease receipt = new InstalledRelease { Id = release.Id, Version = release.Version, Sha256 = release.Sha256 };
                    // The receipt is written inside the extracted tree, so it moves into place
                    // with the files in the same Directory.Move.
                    File.WriteAllText(Path.Combine(extracted, Receipt), new JavaScriptSerializer().Serialize(receipt));
                    ReplaceMod(extracted, destination, backup, release.Id);
                }
                finally
                {
                    // IO and access errors during cleanup are swallowed so they cannot replace the
                    // install result; in that case the temp folder may remain.
                    TryClean(temp);
                }
            }
        }
        /// <summary>
        /// When both a backup and a destination exist, both receipts are checked and the backup is
        /// deleted. When only a backup exists, it is moved back as the destination.
        /// </summary>
        void RecoverPrevious(string destination, string backup, string id) {
            if (!Directory.Exists(backup)) {
                return;
            }
            // The backup must itself hold a valid receipt for this id; otherwise IOException stops
            // the install.
            ReadReceipt(backup, id);
            if (Directory.Exists(destination)) {
                ReadReceipt(destination, id);
                DeleteTree(backup);
                return;
            }
            Directory.Move(backup, destination);
        }

        /// <summary>
        /// Moves the current folder aside first, because Directory.Move fails when the target
        /// exists. If moving the new tree in fails, RecoverPrevious puts the old folder back and
        /// the original error is rethrown.
        /// </summary>
        void ReplaceMod(string extracted, string destination, string backup, string id) {
            if (Directory.Exists(destination)) {
                Directory.Move(destination, backup);
            }
            try {
                Directory.Move(extracted, destination);
            }
            catch {
                RecoverPrevious(destination, backup, id);
                throw;
            }
            // With the new folder in place, a failure to delete the backup is ignored; the next
            // install's RecoverPrevious removes it.
            TryClean(backup);
        }
        /// <summary>
        /// Throws IOException when the folder or receipt is a reparse point or the receipt is
        /// missing. It also throws when the receipt's id differs, its version is empty, or its
        /// Sha256 is not exactly 64 lowercase hex digits.
        /// </summary>
        static InstalledRelease ReadReceipt(string folder, string id) {
            RejectLink(folder);
            string path = Path.Combine(folder, Receipt);
            if (!File.Exists(path)) {
                throw new IOException("Já existe uma pasta para este mod. O OBLERO Tools só atualiza instalações feitas por ele.");
            }
            RejectLink(path);
            InstalledRelease receipt = CatalogClient.ReadJson<InstalledRelease>(path);
            if (receipt == null || receipt.Id != id || string.IsNullOrEmpty(receipt.Version) || !Regex.IsMatch(receipt.Sha256 ?? "", "\\A[0-9a-f]{64}\\z")) {
                throw new IOException("O registro local deste mod está inválido.");
            }
            return receipt;
        }

        static void VerifyHash(string file, string expected) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(file)) {
                // BitConverter writes the hash bytes as dash-separated pairs. Removing the dashes
                // and lowercasing gives 64 lowercase hex digits, so expected must be in that same
                // form to match.
                string actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                if (actual != expected) {
                    throw new IOException("A verificação SHA-256 falhou. O pacote não foi instalado.");
                }
            }
        }
        static void ExtractMod(string file, string target, string id) {
            Directory.CreateDirectory(target);
            string folder = "@" + id + "/"; bool hasPbo = false;
            long expanded = 0;
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (ZipArchive zip = ZipFile.OpenRead(file)) {
                if (zip.Entries.Count > 512) {
                    throw new IOException("Há arquivos demais no pacote.");
                }
                foreach (ZipArchiveEntry item in zip.Entries) {
                    // Backslashes are normalized so entries stored with Windows separators match
                    // the same prefix and patterns.
                    string raw = item.FullName.Replace('\\', '/');
                    if (!raw.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) {
                        throw new IOException("O ZIP contém arquivo fora da pasta do mod.");
                    }
                    string relative = raw.Substring(folder.Length);
                    // Directory entries such as @cba/, @cba/Addons/ and @cba/Keys/ carry no data
                    // and are skipped.
                    if (relative == "" || relative.Equals("Addons/", StringComparison.OrdinalIgnoreCase) || relative.Equals("Keys/", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    // The name character classes contain no slash, so each allowed file sits
                    // exactly one level deep in Addons or Keys.
                    bool isAddon = Regex.IsMatch(relative, "\\AAddons/[A-Za-z0-9_.-]+\\.(pbo|bisign)\\z", RegexOptions.IgnoreCase);
                    bool isKey = Regex.IsMatch(relative, "\\AKeys/[A-Za-z0-9_.-]+\\.bikey\\z", RegexOptions.IgnoreCase);
                    bool metadata = new string[] { "mod.cpp", "meta.cpp", "mod.paa" }.Contains(relative, StringComparer.OrdinalIgnoreCase);
                    if ((!isAddon && !isKey && !metadata) || !names.Add(relative)) {
                        throw new IOException("O ZIP contém um caminho inesperado ou duplicado.");
                    }
                    // Comparing against the limit minus the running total avoids overflow from
                    // adding item.Length. For example, if the limit were 100 with 80 already
                    // expanded, a 30-byte entry fails because 30 > 20.
                    if (item.Length > CatalogClient.MaxPackageSize - expanded) {
                        throw new IOException("O pacote descompactado excede o limite permitido.");
                    }
                    expanded += item.Length;
                    string path = Path.Combine(target, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (Stream source = item.Open(), output = new FileStream(path, FileMode.CreateNew)) {
                        byte[] buffer = new byte[65536];
                        long copied = 0;
                        int read;
                        // The declared Length is trusted only as far as the bytes actually read
                        // confirm it: more bytes than declared stop the copy, and fewer are caught
                        // after the loop.
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                            copied += read;
                            if (copied > item.Length) {
                                throw new IOException("O tamanho de uma entrada no ZIP é inválido.");
                            }
                            output.Write(buffer, 0, read);
                        }
                        if (copied != item.Length) {
                            throw new IOException("Uma entrada no ZIP está incompleta.");
                        }
                    }
                    // Only an Addons .pbo counts here; a .bisign alone does not satisfy the check
                    // below.
                    hasPbo |= isAddon && relative.EndsWith(".pbo", StringComparison.OrdinalIgnoreCase);
                }
            }
            if (!hasPbo || !File.Exists(Path.Combine(target, "mod.cpp"))) {
                throw new IOException("O ZIP precisa conter mod.cpp e pelo menos um PBO.");
            }
        }
        /// <summary>
        /// Symbolic links and junctions are reparse points, so any path carrying either one is
        /// refused.
        /// </summary>
        static void RejectLink(string path) {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("O OBLERO Tools não altera pastas ou arquivos redirecionados.");
            }
        }
        void DeleteTree(string path) {
            // Only direct children of Root may be deleted. Root was made absolute, without a
            // trailing separator, in the constructor.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Root, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("A pasta temporária está fora das instalações do OBLERO Tools.");
            }
            // Every entry below is checked first, so a reparse point anywhere in the tree aborts
            // before Directory.Delete removes anything.
            EnsurePlainTree(path);
            Directory.Delete(path, true);
        }
        static void EnsurePlainTree(string directory) {
            RejectLink(directory);
            foreach (FileSystemInfo item in new DirectoryInfo(directory).EnumerateFileSystemInfos()) {
                RejectLink(item.FullName);
                if (item is DirectoryInfo) {
                    EnsurePlainTree(item.FullName);
                }
            }
        }
        /// <summary>
        /// Only IO and access errors are swallowed, including DeleteTree's refusal of a path
        /// outside Root; other exceptions still propagate.
        /// </summary>
        void TryClean(string path) {
            try {
                if (Directory.Exists(path)) {
                    DeleteTree(path);
                }
            }
            catch (IOException) {
            }
            catch (UnauthorizedAccessException) {
            }
        }
    }
}
