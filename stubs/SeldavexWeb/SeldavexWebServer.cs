// Stand-in for the Seldavex Web server, which can't be had here: it serves the files of a folder
// over HTTP (api/Clients/Version.txt, the desktop and shared zips, the launcher, the logo), so that
// the launcher can be run and tested against it. Nothing is canned: it serves what is in the folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SeldavexWeb
{
    public static class SeldavexWebServer
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SeldavexWeb.exe <folder> <prefix, e.g. http://127.0.0.1:8085/> [more prefixes]");
                Environment.Exit(2);
            }

            Serve(args[0], args.Skip(1).ToArray());
            Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on {string.Join(", ", args.Skip(1))}; Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts serving the folder on the prefixes; closing the listener stops it.
        /// </summary>
        public static HttpListener Serve(string folder, params string[] prefixes)
        {
            var listener = new HttpListener();
            foreach (var prefix in prefixes)
            {
                listener.Prefixes.Add(prefix);
            }

            listener.Start();
            Task.Run(() => ServeLoop(listener, Path.GetFullPath(folder) + Path.DirectorySeparatorChar));
            return listener;
        }

        private static async Task ServeLoop(HttpListener listener, string folder)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => Respond(context, folder));
            }
        }

        /// <summary>
        /// The request path maps to the file under the folder; anything else answers 404.
        /// </summary>
        private static async Task Respond(HttpListenerContext context, string folder)
        {
            using (var response = context.Response)
            {
                var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
                byte[] body;
                if (path.StartsWith(folder, StringComparison.Ordinal) && File.Exists(path))
                {
                    body = File.ReadAllBytes(path);
                }
                else
                {
                    response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("Not found: " + context.Request.Url.AbsolutePath);
                }

                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body, 0, body.Length);
            }
        }
    }
}
