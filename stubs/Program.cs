// Stand-in for the account and catalog service that hztools.json names. That service checks an
// account's key and its expiry date, a licence server that is not rebuilt here: this one holds no
// accounts, keys, tokens or catalog, and answers every request with 401, sign-in included.
// Usage: mono AccountServiceStub.exe <port>   (listens on http://127.0.0.1:<port>/)
using System;
using System.Net;

namespace HzTools.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Serviço de contas (substituto) em http://127.0.0.1:" + args[0] + "/ recusa todo pedido com 401.");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> 401");
                context.Response.StatusCode = 401;
                context.Response.Close();
            }
        }
    }
}
