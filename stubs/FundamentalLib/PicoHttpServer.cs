// Stand-in for FundamentalLib.PicoHttpServer, the framework's embedded HTTP server (not available).
// A real HTTP server (HttpListener) on one port; the host calls Start, plug-ins register POST handlers.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace FundamentalLib
{
    public class dummy
    {
    }

    public static class PicoHttpServer
    {
        private static readonly ConcurrentDictionary<string, Func<byte[], string>> PostHandlers = new ConcurrentDictionary<string, Func<byte[], string>>();
        private static HttpListener _listener;

        public static int Port { get; private set; }

        public static void Start(int port)
        {
            for (int tries = 1; ; tries++)
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                try { _listener.Start(); break; }
                // the managed HttpListener's start race on Linux: a connection accepted while Start runs (dotnet/corefx#35191);
                // the half-made listener keeps the port until its socket is finalized
                catch (ArgumentNullException) when (tries < 5) { _listener.Close(); GC.Collect(); GC.WaitForPendingFinalizers(); }
            }
            Port = port;
            new Thread(Serve) { Name = "PicoHttpServer", IsBackground = true }.Start(_listener);
        }

        public static void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        public static void AddPostTextHandler<T>(string path, T state, Func<T, string, string> handler)
        {
            PostHandlers[path] = body => handler(state, Encoding.UTF8.GetString(body));
        }

        public static void AddPostByteHandler<T>(string path, Func<byte[], T> handler)
        {
            PostHandlers[path] = body => handler(body)?.ToString();
        }

        private static void Serve(object state)
        {
            var listener = (HttpListener)state;
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            string reply;
            if (ctx.Request.HttpMethod != "POST" || !PostHandlers.TryGetValue(ctx.Request.Url.AbsolutePath, out var handler))
            {
                status = 404;
                reply = "not found";
            }
            else
            {
                var ms = new MemoryStream();
                try
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    reply = handler(ms.ToArray()) ?? "";
                }
                catch (Exception ex)
                {
                    status = 500;
                    reply = ex.Message;
                }
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }   // the client gave up waiting
        }
    }
}
