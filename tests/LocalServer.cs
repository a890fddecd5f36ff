/*
 * Static initialisation starts an HttpListener and a background loop on first use of the class.
 * Root is a fresh temp folder for each process. The loop handles one request at a time, mapping
 * each URL path onto a file under Root. It answers with the file's bytes or a 404 and runs for the
 * life of the process.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CalriZo.GalsaTra.Updater.Tests
{
    // The OSS server for the tests: serves the files under Root at the RemoteDomain of App.config.
    public static class LocalServer
    {
        /// <summary>
        /// Static initialisers run in textual order, so Root is assigned before StartListener runs.
        /// </summary>
        public static readonly string Root = Directory.CreateTempSubdirectory("updater-server").FullName;

        private static readonly HttpListener Listener = StartListener();

        /// <summary>
        /// Mainly forces the static initialiser, and so the listener, to run before a test needs
        /// the server.
        /// </summary>
        public static void EnsureStarted() {
            if (!Listener.IsListening) throw new InvalidOperationException("server not listening");
        }

        private static HttpListener StartListener() {
            var listener = new HttpListener();
            // HttpListener requires the prefix to end with a slash, so RemoteDomain must be
            // configured that way.
            listener.Prefixes.Add(ConfigurationManager.AppSettings["RemoteDomain"]);
            listener.Start();
            Task.Run(async () => {
                while (true) {
                    var context = await listener.GetContextAsync();
                    // Unescapes the path and strips its leading slash so Path.Combine keeps Root,
                    // e.g. "/build1/sub/b.txt" maps to Root/build1/sub/b.txt.
                    var path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                    if (File.Exists(path)) {
                        var bytes = File.ReadAllBytes(path);
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    } else {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
            return listener;
        }
    }
}
