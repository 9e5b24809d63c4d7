using System.Net;
using System.Text;

namespace CSharpMedic.Tests;

public class RagEngineTests
{
    private const string ProxyDoc = "Configure the proxy through project settings before every http request you send.";
    private const string TableDoc = "Tables keep rows of accounts; read a cell with the row index and the column name.";

    /// <summary>
    /// Writes each (Name, Text) pair into a docs subfolder of a new temp folder and returns the
    /// parent, which Engine expects.
    /// </summary>
    private static string DocumentsFolder(params (string Name, string Text)[] files)
    {
        var folder = TestSupport.TempFolder();
        Directory.CreateDirectory(Path.Combine(folder, "docs"));
        foreach (var (name, text) in files)
            File.WriteAllText(Path.Combine(folder, "docs", name), text);
        return folder;
    }

    /// <summary>
    /// maxRetries 0 means a failed embedding call is not tried again, so failures surface at once.
    /// </summary>
    private static RagEngine Engine(string folder, string baseUrl, int maxContextTokens = 800) =>
        new(Path.Combine(folder, "docs"), baseUrl, "embed", cachePath: Path.Combine(folder, "cache"),
            maxContextTokens: maxContextTokens, maxRetries: 0);

    [Fact]
    public async Task LoadDocuments_ThenContextForAQueryComesFromTheMatchingDocument()
    {
        var folder = DocumentsFolder(("proxy.md", ProxyDoc), ("tables.md", TableDoc),
            ("logs.md", "Send messages to the log with the info, warning and error helpers of the project."));
        using var server = TestSupport.StartStandIn(out var baseUrl);
        using var rag = Engine(folder, baseUrl);

        await rag.LoadDocumentsAsync();
        var context = await rag.GetRelevantContextAsync("how do I configure the proxy for a request");

        // Each of the three short documents fits in one chunk, giving 3.
        Assert.Equal(3, rag.ChunksCount);
        // The query shares "configure", "proxy" and "request" with ProxyDoc, so its chunk leads
        // the context.
        Assert.StartsWith(ProxyDoc, context);
    }

    [Fact]
    public async Task SecondEngine_LoadsFromTheCacheWithTheServerStopped()
    {
        var folder = DocumentsFolder(("proxy.md", ProxyDoc), ("tables.md", TableDoc));
        using (var server = TestSupport.StartStandIn(out var baseUrl))
        using (var first = Engine(folder, baseUrl))
            await first.LoadDocumentsAsync();

        // This engine's URL has no server behind it, so its chunks can only come from the cache
        // the first engine wrote into the same folder.
        using var second = Engine(folder, TestSupport.FreeBaseUrl());
        await second.LoadDocumentsAsync();

        Assert.Equal(2, second.ChunksCount);
        // "rows" occurs only in TableDoc, so it is the top hit.
        Assert.Equal(TableDoc, (await second.KeywordSearchAsync("rows")).First().Chunk.Content);
    }

    [Fact]
    public async Task KeywordSearch_RanksTheChunkWithTheWordFirst()
    {
        var folder = DocumentsFolder(("proxy.md", ProxyDoc), ("tables.md", TableDoc));
        using var server = TestSupport.StartStandIn(out var baseUrl);
        using var rag = Engine(folder, baseUrl);
        await rag.LoadDocumentsAsync();

        // "the" is in both documents, but "proxy" only in ProxyDoc, which puts it first.
        var results = await rag.KeywordSearchAsync("the proxy");

        Assert.Equal(ProxyDoc, results[0].Chunk.Content);
    }

    [Fact]
    public async Task Chunking_KeepsAFencedBlockWhole_AndCutsAPassageOverTheLimit()
    {
        // The fence holds a blank line and a line starting with '#'. The test expects one chunk
        // equal to the whole block, so neither may split it.
        const string block = "```csharp\n// a comment in code\n\n# region is not a header\nvar answer = 42;\n```";
        // Twenty repeats of three words make 60 words, far over the 20-token budget set below, so
        // the context must be cut.
        var longPassage = string.Join(" ", Enumerable.Repeat("proxy settings matter", 20));
        var folder = DocumentsFolder(("code.md", "# Sample\n\n" + block + "\n"), ("long.md", longPassage));
        using var server = TestSupport.StartStandIn(out var baseUrl);
        using var rag = Engine(folder, baseUrl, maxContextTokens: 20);
        await rag.LoadDocumentsAsync();

        Assert.Contains(await rag.KeywordSearchAsync("region"), r => r.Chunk.Content == block);
        var context = await rag.GetRelevantContextAsync("proxy settings");
        Assert.EndsWith("...", context);
        Assert.True(context.Length < longPassage.Length);
        // Without its trailing "...", the context is an exact prefix of the passage, so the cut
        // keeps text from the start.
        Assert.StartsWith(context[..^3], longPassage);
    }

    [Fact]
    public async Task LoadDocuments_FailsInsteadOfHangingWhenEveryBatchFails()
    {
        var folder = DocumentsFolder(("proxy.md", ProxyDoc), ("tables.md", TableDoc),
            ("logs.md", "Send messages to the log with the info, warning and error helpers of the project."));
        // No server listens there; one consumer and a channel of one leave the third batch waiting.
        using var rag = new RagEngine(Path.Combine(folder, "docs"), TestSupport.FreeBaseUrl(), "embed",
            cachePath: Path.Combine(folder, "cache"), batchSize: 1, maxRetries: 0,
            maxConcurrentBatches: 1, channelCapacity: 1);

        // The 30-second WaitAsync turns a hang into a TimeoutException. ThrowsAsync<Exception>
        // matches only the exact type Exception, so a timeout fails the test rather than passing
        // it.
        var error = await Assert.ThrowsAsync<Exception>(() => rag.LoadDocumentsAsync().WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.StartsWith("All embedding models failed", error.Message);
    }

    [Fact]
    public async Task LoadDocuments_RetriesAnEmbeddingRequestThatTimedOut()
    {
        var folder = DocumentsFolder(("proxy.md", ProxyDoc));
        var baseUrl = TestSupport.FreeBaseUrl();
        using var server = new HttpListener();
        server.Prefixes.Add(baseUrl + "/");
        server.Start();
        // Counted on the listener task and read after LoadDocumentsAsync has finished.
        int requests = 0;
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try { context = await server.GetContextAsync(); }
                catch (Exception) { break; }
                // The first request is never answered, so the client's timeout ends it.
                if (++requests == 1) continue;
                // A single embedding, enough for the one chunk of proxy.md.
                var bytes = Encoding.UTF8.GetBytes("{\"data\":[{\"embedding\":[1.0,0.0]}]}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
        // The 1-second timeout ends the unanswered first request, and maxRetries 1 with a 10 ms
        // delay allows exactly one more attempt.
        using var rag = new RagEngine(Path.Combine(folder, "docs"), baseUrl, "embed",
            cachePath: Path.Combine(folder, "cache"), maxRetries: 1, retryDelayMs: 10, timeoutSeconds: 1);

        await rag.LoadDocumentsAsync();

        Assert.Equal(1, rag.ChunksCount);
        // Two requests: the dropped one and the answered retry.
        Assert.Equal(2, requests);
    }
}
