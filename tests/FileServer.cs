/*
 * Runs a small HTTP server on a free loopback port that answers each request by looking up its
 * path in the public Files map. The constructor binds port 0 to get a free port number, releases
 * it, and starts an HttpListener on that root. A background thread then serves requests. Callers
 * may fill Files before or after construction, and the serving thread reads it on each request.
 * Dispose closes the listener, which ends the serving loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cyritra.Tests
{
    /// <summary>
    /// Serves Files by path from 127.0.0.1 on a free port; any other path answers 404.
    /// </summary>
    sealed class FileServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Root;

        public FileServer()
        {
            // Port 0 makes the OS choose a free port; the probe is stopped so HttpListener can
            // bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(Root);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives. It fails once the listener is
                    // closed, so the loop returns here.
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] body;
                // AbsolutePath keeps its leading slash, so keys must be written like "/a.txt".
                if (Files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                    context.Response.OutputStream.Write(body, 0, body.Length);
                else
                    context.Response.StatusCode = 404;
                // Closing the response sends it; a 404 goes out with an empty body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
