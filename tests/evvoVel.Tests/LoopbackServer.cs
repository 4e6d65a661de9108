/*
 * Runs a real HTTP listener on a free loopback port. A background loop serves requests one at a
 * time: each is recorded before the test's handler answers it with a status and JSON body. Tests
 * read the recorded requests through a snapshot, and disposing closes the listener, which ends the
 * loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace evvoVel.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 that plays a remote host's part in a test: every request is
/// recorded (method, path and query, body) and answered by the test's handler.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    public sealed record Request(string Method, string PathAndQuery, string Body, WebHeaderCollection Headers);

    private readonly HttpListener _listener = new();
    private readonly Func<Request, (int Status, string Body)> _handler;
    private readonly List<Request> _requests = new();

    public LoopbackServer(Func<Request, (int Status, string Body)> handler)
    {
        _handler = handler;
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so that
        // HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public IReadOnlyList<Request> Requests
    {
        // Returns a copy under the lock, because the serving loop adds entries on another thread.
        get { lock (_requests) return _requests.ToList(); }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Closing the listener in Dispose makes this throw, which ends the loop.
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = new Request(
                context.Request.HttpMethod,
                context.Request.Url!.PathAndQuery,
                await reader.ReadToEndAsync(),
                (WebHeaderCollection)context.Request.Headers);
            // Recorded before the handler runs, so a request is visible even if the handler's
            // answer fails the test.
            lock (_requests) _requests.Add(request);

            var (status, body) = _handler(request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
