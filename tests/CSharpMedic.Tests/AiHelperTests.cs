/*
 * Tests AiHelper, and CodeHealer's use of it, against local HTTP servers started by TestSupport.
 * One server answers like the model server; the other returns a fixed reply and records every
 * request body. The tests cover a full heal with its diff log, an unreachable server, a reply that
 * never changes, RAG context in the optimise request and the unaltered chat reply.
 */
using System.Collections.Concurrent;
using CSharpMedic.Infrastructure;
using CSharpMedic.Models;
using CSharpMedic.Services;

namespace CSharpMedic.Tests;

public class AiHelperTests
{
    /// <summary>
    /// Two top-level statements, each missing only its semicolon.
    /// </summary>
    private const string MissingSemicolons = "var total = 2 + 3\nConsole.WriteLine(total)";

    [Fact]
    public async Task HealAsync_HealsTopLevelStatementsThroughTheStandIn()
    {
        using var server = TestSupport.StartStandIn(out var baseUrl);
        using var log = new LogCapture();
        using var healer = new CodeHealer(new HealerOptions(ApiUrl: baseUrl + "/v1/chat/completions", Optimize: true));

        var healed = await healer.HealAsync(MissingSemicolons);

        Assert.NotNull(healed);
        Assert.Contains("var total = 2 + 3;", healed);
        Assert.Contains("Console.WriteLine(total);", healed);
        // The diff log shows the old line as removed and the fixed line as added.
        Assert.Contains(log.Lines, l => l.Kind == UILogKind.DiffRemoved && l.Message.Contains("Console.WriteLine(total)"));
        Assert.Contains(log.Lines, l => l.Kind == UILogKind.DiffAdded && l.Message.Contains("Console.WriteLine(total);"));
    }

    [Fact]
    public async Task HealAsync_GivesNullWhenTheServerDoesNotAnswer()
    {
        using var log = new LogCapture();
        // MaxRetries 0 limits this to one failed attempt before the healer gives up.
        var options = new HealerOptions(ApiUrl: TestSupport.FreeBaseUrl() + "/v1/chat/completions", MaxRetries: 0);
        using var healer = new CodeHealer(options);

        Assert.Null(await healer.HealAsync(MissingSemicolons));
        Assert.Contains(log.Lines, l => l.Message.Contains("Ошибка связи с AI"));
    }

    [Fact]
    public async Task HealAsync_StopsOnARepeatedReplyAfterTheForcedStrategy()
    {
        var bodies = new ConcurrentQueue<string>();
        // Every reply is the original code unchanged, so each fix leaves the same errors.
        using var server = TestSupport.StartReplying("```csharp\n" + MissingSemicolons + "\n```", bodies, out var apiUrl);
        using var healer = new CodeHealer(new HealerOptions(ApiUrl: apiUrl, Optimize: false));

        Assert.Null(await healer.HealAsync(MissingSemicolons));
        // Some request carried the forced-alternative hint before the healer gave up with null.
        Assert.Contains(bodies, b => b.Contains("take a different approach"));
    }

    [Fact]
    public async Task OptimizeWithRag_ReturnsTheFencedCodeAndSendsTheRagContext()
    {
        var folder = TestSupport.TempFolder();
        await File.WriteAllTextAsync(Path.Combine(folder, "loops.md"),
            "Prefer a for loop over LINQ when summing an array of numbers in hot code.");
        using var standIn = TestSupport.StartStandIn(out var baseUrl);
        using var rag = new RagEngine(folder, baseUrl, "embed", cachePath: Path.Combine(folder, "cache"));
        await rag.LoadDocumentsAsync();

        var bodies = new ConcurrentQueue<string>();
        // The reply is tagged cs and has text around its block, so the expected result shows that
        // ExtractCode ignores both.
        using var server = TestSupport.StartReplying("Here it is:\n```cs\nint sum = numbers.Sum();\n```\nDone.", bodies, out var apiUrl);
        using var ai = new AiHelper(apiUrl, "model", 30, 0, false, 8192, rag);

        // The trailing comment shares wording with the document, so the document is expected among
        // the context found for the code.
        var code = await ai.OptimizeWithRagAsync("int sum = 0; foreach (var n in numbers) sum += n; // summing an array of numbers",
            isTopLevel: true, isFragment: false, CancellationToken.None);

        Assert.Equal("int sum = numbers.Sum();", code);
        // Exactly one request was sent, and its body held the document's text.
        Assert.Contains("Prefer a for loop over LINQ", Assert.Single(bodies));
    }

    [Fact]
    public async Task AskAsync_ReturnsTheReplyAsItCame()
    {
        using var server = TestSupport.StartStandIn(out var baseUrl);
        using var ai = new AiHelper(baseUrl + "/v1/chat/completions", "model", 30, 0, false, 8192);

        // The question has no newline after its fence, so the reply holds no code block, and
        // AskAsync returns it whole with the fence.
        Assert.Equal("You asked: What does ```csharp mean?", await ai.AskAsync("What does ```csharp mean?", CancellationToken.None));
    }
}
