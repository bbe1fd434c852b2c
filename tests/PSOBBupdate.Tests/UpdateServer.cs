/*
 * Stands in for the update server: tests fill Files and Truncated and point code at Address, and
 * an HttpListener callback answers each request from those collections. Each callback re-arms the
 * listener before handling its request, so requests can overlap on pool threads. Dispose closes
 * the listener, which ends the chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace PSOBBupdate.Tests
{
    /// <summary>
    /// A static update server on 127.0.0.1 for the tests: HEAD and GET of the files it holds,
    /// by their paths under its root, with Content-Length and Last-Modified, and 404 for the rest.
    /// A GET that accepts gzip gets the body gzipped.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// Keys are paths without the leading slash, so Address + "files.txt" is served from
        /// "update/files.txt".
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>Files whose GET ends after half of the announced length.</summary>
        public readonly HashSet<string> Truncated = new HashSet<string>();
        public static readonly DateTime LastModified = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public readonly string Address;
        readonly HttpListener listener = new HttpListener();

        public UpdateServer()
        {
            // Port 0 lets the system pick a free port, which is read and released for the
            // HttpListener to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            listener.BeginGetContext(Serve, null);
            Address = $"http://localhost:{port}/update/";
        }

        void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                // EndGetContext throws once Dispose has closed the listener, and returning without
                // re-arming ends the chain.
                return;
            }
            // Unescaping lets keys hold spaces or other escaped names: /update/a%20b.bin looks up
            // "update/a b.bin".
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Substring(1);
            HttpListenerResponse response = context.Response;
            if (!Files.TryGetValue(path, out byte[] body))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            // Only GET is gzipped, so HEAD reports the raw size while a gzip GET sends fewer
            // bytes.
            if (context.Request.HttpMethod == "GET" && (context.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
            {
                MemoryStream zipped = new MemoryStream();
                using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress))
                {
                    gzip.Write(body, 0, body.Length);
                }
                body = zipped.ToArray();
                response.AddHeader("Content-Encoding", "gzip");
            }
            response.ContentLength64 = body.Length;
            response.AddHeader("Last-Modified", LastModified.ToString("R"));
            if (context.Request.HttpMethod == "HEAD")
            {
                response.Close();
            }
            else if (Truncated.Contains(path))
            {
                // Half the body, then an abort, leaves the connection short of the announced
                // length, so the client's download fails or is incomplete.
                response.OutputStream.Write(body, 0, body.Length / 2);
                response.Abort();
            }
            else
            {
                // Sends the whole body and closes without waiting for the send to finish.
                response.Close(body, false);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
