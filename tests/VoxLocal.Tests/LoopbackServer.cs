/*
 * Finds a port by binding a TcpListener to port 0 and releasing it, then serves that port with
 * HttpListener. A background loop takes one request at a time: it reads the whole body, records
 * path, body and headers in Requests, and hands the context to the handler. The handler must write
 * and close the response, for example with Reply. A slow handler therefore delays every later
 * request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VoxLocal.Tests;

/// <summary>Un serveur HTTP sur 127.0.0.1 pour un test : chaque requête est notée puis confiée au gestionnaire.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Action<HttpListenerContext, string> _handler;

    public LoopbackServer(Action<HttpListenerContext, string> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string Url { get; }
    public List<(string Path, string Body, WebHeaderCollection Headers)> Requests { get; } = new();

    public static void Reply(HttpListenerContext ctx, int status, string body, string type = "application/json")
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, the pending wait throws and the loop ends.
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            lock (Requests) Requests.Add((ctx.Request.Url!.AbsolutePath, body, (WebHeaderCollection)ctx.Request.Headers));
            // A throwing handler gets its response aborted, so the client sees a dropped
            // connection instead of waiting. An error from the abort itself is ignored.
            try { _handler(ctx, body); }
            catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
        }
    }

    public void Dispose() => _listener.Close();
}
