using CSharpMedic.Infrastructure;
using CSharpMedic.Models;
using CSharpMedic.Services;

namespace CSharpMedic.Tests;

public class CodeHealerTests
{
    [Fact]
    public async Task PrintErrors_CountsTheErrorsLeftUnshown()
    {
        // Ten undeclared names: one group of ten CS0103 errors, of which two are shown.
        var code = string.Join("\n", Enumerable.Range(1, 10).Select(i => $"missing{i} = {i};"));
        using var log = new LogCapture();
        using var healer = new CodeHealer(new HealerOptions(DryRun: true));

        Assert.Null(await healer.HealAsync(code));
        // Ten errors are found and two are shown, so the closing line reports 10 − 2 = 8 more.
        Assert.Contains(log.Lines, l => l.Message == "   ... и ещё 8 ошибок");
    }

    [Fact]
    public async Task HealAsync_HealsAFragmentThroughTheStandIn()
    {
        using var server = TestSupport.StartStandIn(out var baseUrl);
        using var healer = new CodeHealer(new HealerOptions(ApiUrl: baseUrl + "/v1/chat/completions", Optimize: false));

        Assert.Equal("private readonly List<string> _names = new List<string>();",
            await healer.HealAsync("private readonly List<string> _names = new List<string>()"));
    }

    [Fact]
    public async Task HealAsync_KeepsTheHealedCodeWhenTheOptimizerGetsNoAnswer()
    {
        const string code = "var total = 2 + 3;\nConsole.WriteLine(total);";
        // No server listens on this free port, and MaxRetries 0 leaves the optimizer one failed
        // attempt.
        var options = new HealerOptions(ApiUrl: TestSupport.FreeBaseUrl() + "/v1/chat/completions", MaxRetries: 0);
        using var healer = new CodeHealer(options);

        // The input already compiles, so a failed optimizer pass must return it unchanged.
        Assert.Equal(code, await healer.HealAsync(code));
    }
}
