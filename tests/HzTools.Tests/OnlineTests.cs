/*
 * Tests CatalogClient in online mode. Online writes hztools.json with a server address and builds
 * the client. Serve starts an HttpListener on a free loopback port that answers every request from
 * a handler returning a status and a body. The tests cover sign-in, the bearer token on later
 * requests, the messages for refused sessions, and that reading while signed out sends nothing.
 * They also check that plain HTTP to a public host, or HTTPS with a query, is refused when the
 * client is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace HzTools.Tests
{
    /// <summary>
    /// CatalogClient with an hztools.json, against an HttpListener of the test's own on loopback.
    /// </summary>
    public class OnlineTests : AppFolder
    {
        [Fact]
        public async Task SignsInThenReadsAndInstallsWithTheSessionToken()
        {
            ModRelease published = Publish("1.0", Mod);
            // The package bytes are read before the catalog folder is deleted, so the handler can
            // still serve them.
            byte[] package = File.ReadAllBytes(PackagePath(published));
            // Only the service holds the package.
            Directory.Delete(Path.Combine(App, "catalog"), true);
            string url;
            // The handler grants token t-1 for POST /v1/session and answers 401 to any other
            // request without the bearer t-1. It then serves the catalog and the package addressed
            // by id and SHA-256. The install therefore passes only if every later request carries
            // the token.
            using (Serve(request => request.Url.AbsolutePath == "/v1/session" && request.HttpMethod == "POST" ? Text("{\"Token\":\"t-1\"}")
                : request.Headers["Authorization"] != "Bearer t-1" ? Tuple.Create(401, new byte[0])
                : request.Url.AbsolutePath == "/v1/catalog" ? Text(CatalogJson(published))
                : request.Url.AbsolutePath == "/v1/packages/HZ_Foo/" + published.Sha256 ? Tuple.Create(200, package)
                : Tuple.Create(404, new byte[0]), out url))
            using (CatalogClient catalog = Online(url))
            {
                await catalog.SignInAsync("conta", "chave");
                Assert.True(catalog.IsSignedIn);
                ModRelease release = (await catalog.ReadModsAsync()).Single();
                var installer = new ModInstaller(catalog, Root);
                await installer.InstallAsync(release);
                Assert.Equal("1.0", installer.ReadInstalled(release).Version);
            }
        }

        [Theory]
        [InlineData(401, "", "Conta, chave ou sessão inválida. Confira a chave e a data de validade.")]
        [InlineData(200, "{\"Token\":\"\"}", "O serviço devolveu uma sessão inválida.")]
        public async Task RefusedSignInLeavesTheClientSignedOut(int status, string body, string message)
        {
            string url;
            // Every request gets the same status and body, covering a refused sign-in and an
            // accepted one that returns an empty token.
            using (Serve(request => Tuple.Create(status, Encoding.UTF8.GetBytes(body)), out url))
            using (CatalogClient catalog = Online(url))
            {
                Assert.Equal(message, (await Assert.ThrowsAsync<IOException>(() => catalog.SignInAsync("conta", "chave"))).Message);
                Assert.False(catalog.IsSignedIn);
            }
        }

        [Fact]
        public async Task CatalogAsksForASignInWithoutSendingARequest()
        {
            int requests = 0;
            string url;
            using (Serve(request => { requests++; return Text("{\"Mods\":[]}"); }, out url))
            using (CatalogClient catalog = Online(url))
            {
                Assert.Equal("Entre com sua conta OBLERO para continuar.", (await Assert.ThrowsAsync<IOException>(catalog.ReadModsAsync)).Message);
                // A zero count shows the signed-out check is made before any request is built.
                Assert.Equal(0, requests);
            }
        }

        [Theory]
        [InlineData("http://example.com/")]
        [InlineData("https://example.com/?conta=1")]
        public void RefusesAServerThatIsNeitherHttpsNorLoopback(string url)
        {
            // The exception comes from the constructor inside Online, before any request could be
            // sent.
            Assert.Equal("Configure um endereço HTTPS válido em hztools.json.", Assert.Throws<IOException>(() => Online(url)).Message);
        }

        private CatalogClient Online(string url)
        {
            // The URL is spliced into JSON unescaped, which holds for these addresses since they
            // contain no quotes or backslashes.
            File.WriteAllText(Path.Combine(App, "hztools.json"), "{\"ServerUrl\":\"" + url + "\"}");
            return new CatalogClient(App);
        }

        private static Tuple<int, byte[]> Text(string body)
        {
            return Tuple.Create(200, Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// Answers every request on a free loopback port with the handler's status and body.
        /// </summary>
        private static HttpListener Serve(Func<HttpListenerRequest, Tuple<int, byte[]>> handler, out string url)
        {
            // Binding port 0 makes the system choose a free port, which is read and released so
            // the HttpListener prefix can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // Each request is awaited and answered before the next is accepted, so handler calls
            // never overlap and the requests++ counter needs no locking.
            Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    // Once the using block disposes the listener, this await throws and the
                    // unobserved task ends.
                    HttpListenerContext context = await server.GetContextAsync();
                    Tuple<int, byte[]> answer = handler(context.Request);
                    context.Response.StatusCode = answer.Item1;
                    context.Response.OutputStream.Write(answer.Item2, 0, answer.Item2.Length);
                    // Closing the response completes it, so the client's read of the body can
                    // finish.
                    context.Response.Close();
                }
            });
            return server;
        }
    }
}
