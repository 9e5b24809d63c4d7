using Microsoft.CodeAnalysis.CSharp;

namespace CSharpMedic.Models;

/// <summary>
/// BaseUrl is derived from ApiUrl on each read, so with-copies stay consistent; an ApiUrl lacking
/// the endpoint path is returned unchanged.
/// </summary>
public record HealerOptions(
    string ApiUrl = "http://localhost:1234/v1/chat/completions",
    string ModelName = "gpt-oss-20b",
    int MaxIterations = 20,
    LanguageVersion LangVersion = LanguageVersion.Latest,
    int AiTimeoutSeconds = 120,
    int MaxRetries = 5,
    bool Verbose = false,
    string? OutputFile = null,
    bool DryRun = false,
    bool Optimize = true,
    int ContextLength = 8192)
{
    /// <summary>
    /// Extracts the base server URL (http://localhost:1234) by removing the endpoint path.
    /// </summary>
    public string BaseUrl => ApiUrl.Replace("/v1/chat/completions", "");
}
