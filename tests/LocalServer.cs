/*
 * Serves files over HTTP from a new temporary folder, so tests can drop files into Updates or
 * Firmware and have them fetched from the fixed loopback prefix. The constructor makes both
 * folders, starts the listener, then starts a background thread running Serve, which maps each
 * request path onto a file under Root. Dispose closes the listener, which ends that loop, and then
 * deletes Root.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    /// <summary>
    /// A static file server on 127.0.0.1:18437 (the address in the tests' App.config), serving
    /// Root/updates and Root/firmware.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        /// <summary>
        /// A new GUID per instance gives each server its own folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "reprog-server-" + Guid.NewGuid().ToString("N"));

        public LocalServer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "updates"));
            Directory.CreateDirectory(Path.Combine(Root, "firmware"));
            Listener.Prefixes.Add("http://127.0.0.1:18437/");
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Updates { get { return Path.Combine(Root, "updates"); } }
        public string Firmware { get { return Path.Combine(Root, "firmware"); } }

        private void Serve()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, and returning here ends
                // the thread.
                try { context = Listener.GetContext(); } catch { return; }
                string file = Path.Combine(Root, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            Listener.Close();
            Directory.Delete(Root, true);
        }
    }
}
