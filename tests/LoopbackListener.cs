/*
 * Binds an HttpListener to a port found free just before, then serves requests one at a time on a
 * background task until Dispose closes the listener. Answer and DelayMs are volatile, so a test
 * can change them while Serve runs, and a change applies from the next request on.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// A test's own HTTP listener on a free loopback port: answers every request with the JSON
    /// that <see cref="Answer"/> holds, after <see cref="DelayMs"/>, and keeps the request bodies
    /// it was sent.
    /// </summary>
    public sealed class LoopbackListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackListener(string answer)
        {
            Answer = answer;
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }
        public volatile string Answer;
        public volatile int DelayMs;
        public BlockingCollection<string> Requests { get; } = new BlockingCollection<string>();

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused loopback port; it is read and then
            // released for the caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContext throw, which ends the loop and the
                // background task.
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                // The body is stored before the delay, so a test can see the request while the
                // answer is still pending.
                Requests.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                Thread.Sleep(DelayMs);
                byte[] data = Encoding.UTF8.GetBytes(Answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
