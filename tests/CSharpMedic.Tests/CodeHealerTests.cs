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
        Assert.Contains(log.Lines, l => l.Message == "   ... и ещё 8 ошибок");
    }
}
