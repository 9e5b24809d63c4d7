/*
 * Helpers shared by the tests: free loopback addresses, in-process chat servers, unique temp
 * folders, and a capture of UILog events. Servers are HttpListener instances, which callers
 * dispose to stop them. Any background loop serving a listener ends when that listener stops.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CSharpMedic.Infrastructure;
using LmStudioStub;

// UILog is one static log, so tests that read it must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSharpMedic.Tests;

internal static class TestSupport
{
    public static string FreeBaseUrl()
    {
        // Binding port 0 lets the OS pick a free port. It is read back and released so that a
        // server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>The LM Studio stand-in, hosted in-process on a free port.</summary>
    public static HttpListener StartStandIn(out string baseUrl)
    {
        baseUrl = FreeBaseUrl();
        // HttpListener prefixes must end with a slash, hence the "/" added to the base URL.
        return LmStudioServer.Start(baseUrl + "/");
    }

    /// <summary>A chat server of the test's own: every request gets <paramref name="reply"/>.</summary>
    public static HttpListener StartReplying(string reply, ConcurrentQueue<string> bodies, out string apiUrl)
    {
        var baseUrl = FreeBaseUrl();
        apiUrl = baseUrl + "/v1/chat/completions";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        // Serves requests until the listener is stopped. GetContextAsync then throws, which breaks
        // the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { break; }
                // Each request body is queued in arrival order, so a test can inspect what the
                // client sent.
                using (var reader = new StreamReader(context.Request.InputStream))
                    bodies.Enqueue(await reader.ReadToEndAsync());
                // The answer has the chat-completions shape, with the reply at
                // choices[0].message.content.
                var answer = JsonSerializer.Serialize(new
                {
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = reply } } }
                });
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
        return listener;
    }

    public static string TempFolder()
    {
        // The "N" format gives 32 hex digits without hyphens, so every call gets its own folder.
        var path = Path.Combine(Path.GetTempPath(), "csharpmedic-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>Collects what UILog raises while it is alive.</summary>
internal sealed class LogCapture : IDisposable
{
    /// <summary>
    /// A concurrent queue, because events can be raised from threads other than the test's.
    /// </summary>
    public ConcurrentQueue<(string Message, UILogKind Kind)> Lines { get; } = new();

    /// <summary>
    /// The handler is attached for the object's lifetime; a using declaration ensures Dispose
    /// detaches it.
    /// </summary>
    public LogCapture() => UILog.MessageLogged += OnMessage;

    private void OnMessage(string message, UILogKind kind) => Lines.Enqueue((message, kind));

    public void Dispose() => UILog.MessageLogged -= OnMessage;
}
