/*
 * Builds the prompts for fixing, optimising and chat questions and sends each one as a single
 * chat-completion request. Every public entry point builds a system message and a user message and
 * passes them to CompleteAsync. CompleteAsync adds RAG context sized to fit the context length,
 * then calls PostAsync. PostAsync serialises the request, retries failures and returns the first
 * choice's text. Fix and optimise replies are cut down to the code of their first fenced block;
 * chat answers are returned whole.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CSharpMedic.Agent;
using CSharpMedic.Infrastructure;
using Microsoft.CodeAnalysis;

namespace CSharpMedic.Services;

/// <summary>
/// Client of the model server's OpenAI-style chat completions endpoint (LM Studio's
/// /v1/chat/completions). Each request is one system and one user message; where a RAG engine
/// is given, its context for the request goes into the system message.
/// </summary>
public class AiHelper : IDisposable
{
    private const string CodeReply = " Return the complete code in one ```csharp block.";

    private readonly string _apiUrl;
    private readonly string _model;
    private readonly int _maxRetries;
    private readonly bool _verbose;
    private readonly int _contextLength;
    private readonly RagEngine? _ragEngine;
    private readonly HttpClient _httpClient;

    public AiHelper(string apiUrl, string model, int timeoutSeconds, int maxRetries, bool verbose,
        int contextLength, RagEngine? ragEngine = null)
    {
        _apiUrl = apiUrl;
        _model = model;
        _maxRetries = maxRetries;
        _verbose = verbose;
        _contextLength = contextLength;
        _ragEngine = ragEngine;
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
    }

    /// <summary>
    /// A plain fix: both strategy hints are off.
    /// </summary>
    public Task<string> FixCodeAsync(string code, List<Diagnostic> diagnostics, bool isFragment, bool isTopLevel,
        CancellationToken ct) =>
        FixCodeWithForcedStrategyAsync(code, diagnostics, isFragment, isTopLevel, false, false, ct);

    public async Task<string> FixCodeWithForcedStrategyAsync(string code, List<Diagnostic> diagnostics,
        bool isFragment, bool isTopLevel, bool forceAlternative, bool forceRewrite, CancellationToken ct)
    {
        var system = new StringBuilder("You fix C# compile errors. Keep the code's behaviour.");
        // Each flag only adds a sentence to the system message, and the two can be combined.
        if (forceAlternative)
            system.Append(" The earlier fixes left the same errors: take a different approach.");
        if (forceRewrite)
            system.Append(" You may rewrite the whole block.");
        system.Append(ShapeRule(isFragment, isTopLevel)).Append(CodeReply);

        var errors = string.Join("\n", diagnostics.Select(d =>
            $"{d.Id} (line {d.Location.GetLineSpan().StartLinePosition.Line + 1}): {d.GetMessage()}"));
        var user = $"Compile errors:\n{errors}\n\n```csharp\n{code}\n```";
        // The RAG query is the error messages alone, one per line, without their ids or lines.
        var query = string.Join("\n", diagnostics.Select(d => d.GetMessage()));
        // The code itself is the room kept for the answer, since the fixed code is expected to be
        // about as long.
        return ExtractCode(await CompleteAsync(system.ToString(), user, query, code, ct));
    }

    public async Task<string> OptimizeWithRagAsync(string code, bool isTopLevel, bool isFragment, CancellationToken ct)
    {
        var system = "You improve C# code for readability and performance. Keep its behaviour."
            + ShapeRule(isFragment, isTopLevel) + CodeReply;
        var user = $"Optimize this code:\n\n```csharp\n{code}\n```";
        // The code serves both as the RAG query and as the answer room.
        return ExtractCode(await CompleteAsync(system, user, code, code, ct));
    }

    /// <summary>
    /// A free-form question from the chat window; the reply comes back as it came.
    /// </summary>
    public Task<string> AskAsync(string question, CancellationToken ct) =>
        CompleteAsync("You are an assistant for C# developers. Answer the question.", question, question, question, ct);

    /// <summary>
    /// A fragment wins over top-level statements when both flags are set; full code gets no shape
    /// rule.
    /// </summary>
    private static string ShapeRule(bool isFragment, bool isTopLevel) =>
        isFragment ? " The code is a fragment: return only its members or statements, without a wrapping class or Main."
        : isTopLevel ? " The code uses top-level statements: return top-level statements, without a Program class."
        : string.Empty;

    /// <summary>
    /// The code of the reply's first fenced block, whatever its language tag, else the whole reply.
    /// </summary>
    private static string ExtractCode(string reply)
    {
        // With Singleline, .*? may span lines but stops at the first closing fence, and the
        // opening fence's tag, such as csharp or cs, is skipped up to its newline. For "Here it
        // is:\n```cs\nint sum = 1;\n```\nDone." the result is "int sum = 1;". A fence with no
        // newline after it does not match.
        var match = Regex.Match(reply, @"```[^\n]*\n(.*?)```", RegexOptions.Singleline);
        return (match.Success ? match.Groups[1].Value : reply).Trim();
    }

    /// <summary>
    /// Adds the RAG context for <paramref name="query"/> to the system message, kept within the
    /// context length together with the prompt and the room kept for the answer.
    /// </summary>
    private async Task<string> CompleteAsync(string system, string user, string query, string answerRoom,
        CancellationToken ct)
    {
        // With no RAG engine, the messages go out unchanged.
        if (_ragEngine != null)
        {
            var context = await _ragEngine.GetRelevantContextAsync(query, cancellationToken: ct);
            // Take a context length of 8192, with system, user and answer room at 3000 tokens and
            // a first context of 6000. The total of 9000 exceeds the limit, so the context is
            // fetched again with a limit of 5192 tokens.
            int promptTokens = TokenEstimator.Estimate(system) + TokenEstimator.Estimate(user)
                + TokenEstimator.Estimate(answerRoom);
            // A limit of zero or less gives an empty context.
            if (promptTokens + TokenEstimator.Estimate(context) > _contextLength)
                context = await _ragEngine.GetRelevantContextAsync(query, _contextLength - promptTokens, cancellationToken: ct);
            if (_verbose) UILog.Info($"📚 RAG-контекст: {context.Length} символов");
            // An empty context adds no reference heading.
            if (context.Length > 0)
                system += "\n\nReference material:\n" + context;
        }
        // The logged estimate counts the two messages only, not the answer room.
        if (_verbose)
            UILog.Info($"🧮 Промпт: ~{TokenEstimator.Estimate(system) + TokenEstimator.Estimate(user)} токенов");
        return await PostAsync(system, user, ct);
    }

    private async Task<string> PostAsync(string system, string user, CancellationToken ct)
    {
        // The body is built once and sent unchanged on every attempt.
        var body = JsonSerializer.Serialize(new
        {
            model = _model,
            messages = new[]
            {
                new { role = "system", content = system },
                new { role = "user", content = user }
            },
            stream = false
        });

        Exception? last = null;
        // MaxRetries counts repeats: 0 gives one attempt, and 2 gives three, preceded by the
        // warnings 1/2 and 2/2.
        for (int attempt = 0; attempt <= _maxRetries; attempt++)
        {
            if (last != null)
                UILog.Warning($"⚠️ Повтор запроса к AI ({attempt}/{_maxRetries}): {last.Message}");
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await _httpClient.PostAsync(_apiUrl, content, ct);
                var json = await response.Content.ReadAsStringAsync(ct);
                // A non-2xx status becomes an exception, so it is retried like a network failure,
                // with the response body kept in the message.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {json}");
                using var doc = JsonDocument.Parse(json);
                // A reply without choices[0].message.content throws and is retried as well; a null
                // content gives an empty string.
                return doc.RootElement.GetProperty("choices")[0].GetProperty("message")
                    .GetProperty("content").GetString() ?? string.Empty;
            }
            // The caller's cancellation is not retried; a timeout is.
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { last = ex; }
        }
        // After the last attempt, the final failure is thrown again, wrapped with its message
        // kept.
        throw new HttpRequestException(last!.Message, last);
    }

    public void Dispose() => _httpClient.Dispose();
}
