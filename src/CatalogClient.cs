/*
 * Loads a catalog of mod releases and copies their packages, either from an HTTP service named in
 * a settings file or from a local catalog folder when no settings file exists. The constructor
 * picks the mode: offline, endpoint and http stay null, which IsOnline reports. Online reads need
 * a prior SignInAsync, because AuthorizedGet attaches the stored session token as a bearer header
 * and throws without one. ReadModsAsync validates every entry before returning it, and
 * CopyPackageAsync relies on those checked Id, Sha256, Package and Size values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace HzTools
{
    internal sealed class CatalogClient : IDisposable
    {
        /// <summary>
        /// Upper bound in bytes for each entry's Size; ReadModsAsync rejects larger entries, and
        /// CopyCheckedAsync then stops any copy that passes the declared Size.
        /// </summary>
        internal const long MaxPackageSize = 134217728L;
        private readonly HttpClient http;
        private readonly string localCatalog;
        private readonly Uri endpoint;
        /// <summary>
        /// Set only by a successful SignInAsync; cleared by SignOut, which EnsureSuccess also calls
        /// on any 401 response.
        /// </summary>
        private AccountSession session;

        public CatalogClient(string appFolder)
        {
            // The local folder path is set in both modes but read only when offline.
            localCatalog = Path.Combine(appFolder, "catalog");
            string settings = Path.Combine(appFolder, "hztools.json");
            // Without a settings file the client stays offline: endpoint and http remain null, so
            // reads and copies go to local files, and Dispose skips the null http.
            if (!File.Exists(settings)) { return; }
            AppSettings parsed = ReadJson<AppSettings>(settings);
            Uri uri;
            // Accepts only an absolute https URL, or http to a loopback host, with no user info,
            // query or fragment; a null parse result or bad URL throws rather than falling back to
            // offline mode.
            if (parsed == null || !Uri.TryCreate(parsed.ServerUrl, UriKind.Absolute, out uri) || (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            {
                throw new IOException("Configure um endereço HTTPS válido em hztools.json.");
            }
            endpoint = new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
            // Redirects are not followed, so a 3xx response reaches EnsureSuccess and throws as a
            // non-success code.
            http = new HttpClient(new HttpClientHandler() { AllowAutoRedirect = false });
            http.Timeout = TimeSpan.FromSeconds(25);
        }

        public bool IsOnline { get { return endpoint != null; } }
        public bool IsSignedIn { get { return session != null; } }

        public async Task<AccountSession> SignInAsync(string login, string key)
        {
            string body = new JavaScriptSerializer().Serialize(new { Login = login, Key = key });
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "v1/session")))
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false))
                {
                    EnsureSuccess(response);
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    AccountSession answer = new JavaScriptSerializer().Deserialize<AccountSession>(text);
                    // A response without a token throws and leaves any previous session in place.
                    if (answer == null || string.IsNullOrEmpty(answer.Token)) { throw new IOException("O serviço devolveu uma sessão inválida."); }
                    session = answer;
                    return session;
                }
            }
        }

        public void SignOut()
        {
            session = null;
        }

        public async Task<List<ModRelease>> ReadModsAsync()
        {
            CatalogData data;
            if (IsOnline)
            {
                using (HttpRequestMessage request = AuthorizedGet("v1/catalog"))
                using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false))
                {
                    EnsureSuccess(response);
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    data = new JavaScriptSerializer().Deserialize<CatalogData>(text);
                }
            }
            else
            {
                data = ReadJson<CatalogData>(Path.Combine(localCatalog, "catalog.json"));
            }
            if (data == null || data.Mods == null) { throw new IOException("O catálogo de mods está incompleto."); }
            // Case-insensitive, so ids differing only in letter case count as duplicates.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModRelease mod in data.Mods)
            {
                // Each entry needs an id of "HZ_" plus 1 to 60 letters, digits or underscores,
                // unique in the list; a non-blank name; a version of two to four dot-separated
                // numbers; a lowercase 64-hex hash; a package name of Id, Version and the first 12
                // hash characters, e.g. HZ_Map-1.2-0123456789ab.zip; and Size from 1 to
                // MaxPackageSize. The Substring runs only after the hash pattern matched, by
                // short-circuit order. One bad entry rejects the whole catalog.
                if (mod == null || !Regex.IsMatch(mod.Id ?? "", @"\AHZ_[A-Za-z0-9_]{1,60}\z") || !ids.Add(mod.Id) || string.IsNullOrWhiteSpace(mod.Name) || !Regex.IsMatch(mod.Version ?? "", @"\A[0-9]+(\.[0-9]+){1,3}\z") || !Regex.IsMatch(mod.Sha256 ?? "", @"\A[0-9a-f]{64}\z") || mod.Package != mod.Id + "-" + mod.Version + "-" + mod.Sha256.Substring(0, 12) + ".zip" || mod.Size <= 0 || mod.Size > MaxPackageSize)
                {
                    throw new IOException("O catálogo contém um pacote inválido.");
                }
            }
            return data.Mods;
        }

        public async Task CopyPackageAsync(ModRelease release, string target)
        {
            // CreateNew throws if the target already exists; the two-minute token bounds the whole
            // download or local copy.
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            using (var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            {
                if (IsOnline)
                {
                    using (HttpRequestMessage request = AuthorizedGet("v1/packages/" + release.Id + "/" + release.Sha256))
                    using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false))
                    {
                        EnsureSuccess(response);
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) { await CopyCheckedAsync(input, output, release.Size, cancel.Token).ConfigureAwait(false); }
                    }
                }
                else
                {
                    // Offline, the file is found by its validated Package name under the packages
                    // subfolder.
                    string source = Path.Combine(localCatalog, "packages", release.Package);
                    using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
                    {
                        await CopyCheckedAsync(input, output, release.Size, cancel.Token).ConfigureAwait(false);
                    }
                }
            }
        }

        private HttpRequestMessage AuthorizedGet(string path)
        {
            // Every online catalog or package request goes through here, so it fails until
            // SignInAsync has succeeded.
            if (session == null) { throw new IOException("Entre com sua conta OBLERO para continuar."); }
            return new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint, path)) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) } };
        }

        private void EnsureSuccess(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                SignOut();
                throw new IOException("Conta, chave ou sessão inválida. Confira a chave e a data de validade.");
            }
            if (response.StatusCode == HttpStatusCode.Forbidden) { throw new IOException("Este mod não está liberado para sua conta."); }
            if (response.StatusCode == HttpStatusCode.NotFound) { throw new IOException("O pacote mudou ou saiu do catálogo. Atualize o catálogo e tente novamente."); }
            if (!response.IsSuccessStatusCode) { throw new IOException("O serviço OBLERO respondeu com o código " + (int)response.StatusCode + "."); }
        }

        /// <summary>
        /// Counts bytes as they stream and throws as soon as the running total passes expected,
        /// before writing that chunk; after the stream ends, a short total also throws. Example:
        /// expected 100000, chunks of 65536 and 65536 give 131072, so the second chunk is never
        /// written. Only the length is compared here, not the hash.
        /// </summary>
        private static async Task CopyCheckedAsync(Stream input, Stream output, long expected, CancellationToken cancellation)
        {
            byte[] buffer = new byte[65536];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0)
            {
                total += read;
                if (total > expected) { throw new IOException("O tamanho do pacote difere do catálogo."); }
                await output.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
            }
            if (total != expected) { throw new IOException("O pacote chegou incompleto."); }
        }

        /// <summary>
        /// Reads the whole file as text and deserializes it; a missing file throws from
        /// File.ReadAllText.
        /// </summary>
        internal static T ReadJson<T>(string file)
        {
            return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(file));
        }

        public void Dispose()
        {
            // http is null in offline mode, hence the check.
            if (http != null) { http.Dispose(); }
        }
    }
}
