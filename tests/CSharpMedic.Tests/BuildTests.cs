/*
 * Tests that need no model. A ZennoPoster-style snippet compiles and passes through healing
 * unchanged. CodeContext.Analyze sorts code into three shapes. AppConfig round-trips and falls
 * back to defaults for a missing or broken file. TokenEstimator scales with the script's density.
 */
using CSharpMedic.Agent;
using CSharpMedic.Models;
using CSharpMedic.Services;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpMedic.Tests;

public class BuildTests
{
    /// <summary>
    /// Uses project and instance without declaring them; the test expects it to compile with no
    /// diagnostics.
    /// </summary>
    private const string ZennoSnippet = """
        project.Variables["count"].Value = "5";
        var table = project.Tables["accounts"];
        table.AddRow("login", "password");
        project.SendInfoToLog("Rows: " + table.RowCount, true);
        instance.ActiveTab.Navigate("https://example.com/");
        """;

    [Fact]
    public async Task ZennoPosterSnippet_CompilesAndHealsWithoutAModel()
    {
        var diagnostics = new CompilationHelper(LanguageVersion.Latest, false).Compile(ZennoSnippet);
        Assert.Empty(diagnostics);

        // No server listens there, so a request to the model would end the heal with null.
        var options = new HealerOptions(ApiUrl: TestSupport.FreeBaseUrl() + "/v1/chat/completions",
            Optimize: false, MaxRetries: 0);
        using var healer = new CodeHealer(options);
        // Code with no errors comes back exactly as given, so the model is never contacted.
        Assert.Equal(ZennoSnippet, await healer.HealAsync(ZennoSnippet));
    }

    [Fact]
    public void Analyze_SortsFragmentTopLevelAndFull()
    {
        Assert.Equal(CodeType.Fragment, CodeContext.Analyze("public int Count { get; set; }").Type);
        Assert.Equal(CodeType.TopLevelStatements, CodeContext.Analyze("var x = 1;\nConsole.WriteLine(x);").Type);
        // A lone member is a fragment, loose statements are top-level statements, and a type
        // declaration is full code.
        Assert.Equal(CodeType.Full, CodeContext.Analyze("public class A { public void M() { } }").Type);
    }

    [Fact]
    public async Task AppConfig_SavesAndLoads_MissingOrBrokenFileGivesDefaults()
    {
        var folder = TestSupport.TempFolder();
        var path = Path.Combine(folder, "appsettings.json");

        var config = new AppConfig();
        config.Healing.MaxIterations = 7;
        config.Ui.ChatFontSize = 18;
        await config.SaveAsync(path);
        var loaded = await AppConfig.LoadAsync(path);
        Assert.Equal(7, loaded.Healing.MaxIterations);
        Assert.Equal(18, loaded.Ui.ChatFontSize);

        // 50 is the default MaxIterations, returned both for a missing file and for a file that is
        // not JSON.
        Assert.Equal(50, (await AppConfig.LoadAsync(Path.Combine(folder, "missing.json"))).Healing.MaxIterations);
        await File.WriteAllTextAsync(path, "{ not json");
        Assert.Equal(50, (await AppConfig.LoadAsync(path)).Healing.MaxIterations);
    }

    [Fact]
    public void TokenEstimator_FollowsTheScriptsDensity()
    {
        string latin = new('a', 40), cyrillic = new('ж', 25);
        // 40 Latin letters give 10 tokens (4 characters each) and 25 Cyrillic letters give 10 (2.5
        // each). CharsForTokens works the other way, so 100 tokens are 400 Latin or 250 Cyrillic
        // characters.
        Assert.Equal(10, TokenEstimator.Estimate(latin));
        Assert.Equal(10, TokenEstimator.Estimate(cyrillic));
        Assert.Equal(400, TokenEstimator.CharsForTokens(100, latin));
        Assert.Equal(250, TokenEstimator.CharsForTokens(100, cyrillic));
    }
}
