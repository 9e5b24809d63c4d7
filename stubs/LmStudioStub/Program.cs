// Stand-in for LM Studio's OpenAI-compatible local server, which can't be had here; it runs no
// language model. GET /v1/models lists no models; POST /v1/embeddings gives word-count vectors;
// POST /v1/chat/completions adds missing semicolons to the last fenced code block of the user's
// message, or quotes the message back. Every answer is made from the request.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LmStudioStub;

public static class LmStudioServer
{
    private const int Dimensions = 64;

    private static readonly Regex Fence = new(@"```[^\n]*\n(.*?)```", RegexOptions.Singleline);
    private static readonly Regex Word = new(@"[\p{L}\p{N}_]+");
    private static readonly Regex NoSemicolonLine =
        new(@"^(if|else|for|foreach|while|switch|try|catch|finally|do)\b|^(\[|//|/\*|\*|#)");

    public static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://localhost:1234/";
        using var listener = Start(prefix);
        Console.WriteLine($"LM Studio stand-in listening on {prefix} (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts serving on <paramref name="prefix"/> (such as "http://localhost:1234/") until the
    /// returned listener is stopped.
    /// </summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { break; }
                _ = Task.Run(() => Handle(context));
            }
        });
        return listener;
    }

    private static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        int status = 200;
        // A body that isn't JSON, or lacks what the route reads, answers 400.
        JsonNode answer;
        try
        {
            if (request.HttpMethod == "GET" && path == "/v1/models")
                answer = new JsonObject { ["object"] = "list", ["data"] = new JsonArray() };
            else if (request.HttpMethod == "POST" && path is "/v1/embeddings" or "/v1/chat/completions")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var body = JsonNode.Parse(reader.ReadToEnd()) ?? throw new JsonException("empty body");
                answer = path == "/v1/embeddings" ? Embeddings(body) : ChatCompletion(body);
            }
            else
            {
                status = 404;
                answer = Error($"no route for {request.HttpMethod} {path}");
            }
        }
        catch (Exception ex)
        {
            status = 400;
            answer = Error(ex.Message);
        }

        var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private static JsonObject Error(string message) => new() { ["error"] = new JsonObject { ["message"] = message } };

    private static JsonObject Embeddings(JsonNode body)
    {
        var input = body["input"];
        var texts = input is JsonArray array ? array.Select(t => t!.GetValue<string>()).ToList()
            : new List<string> { input!.GetValue<string>() };
        var data = new JsonArray();
        for (int i = 0; i < texts.Count; i++)
            data.Add(new JsonObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = new JsonArray(Embed(texts[i])) });
        return new JsonObject { ["object"] = "list", ["data"] = data, ["model"] = body["model"]?.DeepClone() };
    }

    /// <summary>
    /// Counts the text's lower-cased words into buckets chosen by a stable hash, L2-normalised.
    /// </summary>
    private static JsonNode?[] Embed(string text)
    {
        var vector = new float[Dimensions];
        foreach (Match word in Word.Matches(text.ToLowerInvariant()))
        {
            uint hash = 2166136261; // FNV-1a, the same in every process
            foreach (char c in word.Value)
                hash = (hash ^ c) * 16777619;
            vector[hash % Dimensions]++;
        }
        float norm = MathF.Sqrt(vector.Sum(v => v * v));
        return vector.Select(v => (JsonNode?)(norm == 0 ? 0f : v / norm)).ToArray();
    }

    private static JsonObject ChatCompletion(JsonNode body)
    {
        var lastUser = body["messages"]!.AsArray()
            .LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? "";
        var blocks = Fence.Matches(lastUser);
        var content = blocks.Count > 0
            ? "```csharp\n" + AddSemicolons(blocks[^1].Groups[1].Value) + "```"
            : "You asked: " + lastUser;
        return new JsonObject
        {
            ["object"] = "chat.completion",
            ["model"] = body["model"]?.DeepClone(),
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                ["finish_reason"] = "stop"
            })
        };
    }

    /// <summary>
    /// Adds ';' to each line that ends a statement without one; each line keeps its own ending.
    /// </summary>
    private static string AddSemicolons(string code)
    {
        var lines = code.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string ending = lines[i].EndsWith('\r') ? "\r" : "";
            string line = lines[i].TrimEnd();
            string trimmed = line.TrimStart();
            string? next = lines.Skip(i + 1).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.TrimStart();
            if (trimmed.Length == 0 || "{};,(".Contains(trimmed[^1]) || next?.StartsWith('{') == true
                || NoSemicolonLine.IsMatch(trimmed))
                continue;
            lines[i] = line + ";" + ending;
        }
        return string.Join('\n', lines);
    }
}
