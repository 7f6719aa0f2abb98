// Stand-in for the OpenAI HTTP API, for running and testing the program on this machine without
// the real service. It is a small HTTP server on 127.0.0.1:<port> (first argument) that serves:
//   POST /v1/embeddings        {model, input: string | string[]} -> OpenAI's embedding list.
//                              Each vector is a hashed bag of the input's words, normalised, so
//                              texts sharing words get a high cosine similarity.
//   POST /v1/chat/completions  {model, messages, max_tokens, temperature} -> OpenAI's chat result.
//                              The answer is made from the prompt: the context sentences sharing
//                              most words with the question, fewer of them when max_tokens is small.
// Any Authorization header is accepted. It prints "listening on http://127.0.0.1:<port>/" when ready.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OpenAIStandIn;

public static class Program
{
    public const int Dimensions = 256;

    static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "a", "an", "and", "are", "as", "at", "be", "by", "can", "do", "does", "for", "from", "has",
        "have", "how", "i", "in", "is", "it", "its", "me", "of", "on", "or", "that", "the", "this",
        "to", "was", "were", "what", "when", "where", "which", "who", "why", "will", "with", "you"
    };

    static long _requests;

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: OpenAIStandIn <port>");
            return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}/");
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => Handle(context));
        }
    }

    static async Task Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string path = context.Request.Url!.AbsolutePath.TrimEnd('/');
            if (context.Request.HttpMethod != "POST" || (path != "/v1/embeddings" && path != "/v1/chat/completions"))
            {
                await Reply(response, 404, Error($"No route {context.Request.HttpMethod} {path}", "invalid_request_error"));
                return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            JsonNode? request;
            try { request = JsonNode.Parse(body); }
            catch (JsonException ex)
            {
                await Reply(response, 400, Error("Invalid JSON: " + ex.Message, "invalid_request_error"));
                return;
            }
            var result = path == "/v1/embeddings" ? Embeddings(request) : ChatCompletion(request);
            await Reply(response, result.status, result.json);
        }
        catch (Exception ex)
        {
            try { await Reply(response, 500, Error(ex.Message, "server_error")); } catch { }
        }
    }

    static async Task Reply(HttpListenerResponse response, int status, JsonNode json)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.Headers["X-Request-ID"] = "req-" + Interlocked.Increment(ref _requests);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    static JsonNode Error(string message, string type) =>
        new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = type } };

    static (int status, JsonNode json) Embeddings(JsonNode? request)
    {
        string model = (string?)request?["model"] ?? "";
        var input = request?["input"];
        var texts = new List<string>();
        if (input is JsonArray array)
            texts.AddRange(array.Select(item => (string?)item ?? ""));
        else if (input is JsonValue value && value.TryGetValue(out string? text))
            texts.Add(text);
        else
            return (400, Error("'input' must be a string or an array of strings", "invalid_request_error"));

        var data = new JsonArray();
        int tokens = 0;
        for (int i = 0; i < texts.Count; i++)
        {
            tokens += Words(texts[i]).Count;
            data.Add(new JsonObject
            {
                ["object"] = "embedding",
                ["index"] = i,
                ["embedding"] = new JsonArray(Embed(texts[i]).Select(f => (JsonNode)f).ToArray())
            });
        }
        return (200, new JsonObject
        {
            ["object"] = "list",
            ["data"] = data,
            ["model"] = model,
            ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens }
        });
    }

    /// <summary>Hashed bag of the text's content words, scaled to unit length.</summary>
    public static float[] Embed(string text)
    {
        var vector = new float[Dimensions];
        var words = ContentWords(text);
        if (words.Count == 0) words = Words(text);
        foreach (var word in words)
        {
            uint hash = 2166136261;
            foreach (char c in word) { hash ^= c; hash *= 16777619; }
            vector[hash % Dimensions] += 1f;
        }
        double norm = Math.Sqrt(vector.Sum(v => (double)v * v));
        if (norm == 0) { vector[0] = 1f; return vector; }
        for (int i = 0; i < vector.Length; i++) vector[i] = (float)(vector[i] / norm);
        return vector;
    }

    static (int status, JsonNode json) ChatCompletion(JsonNode? request)
    {
        string model = (string?)request?["model"] ?? "";
        if (request?["messages"] is not JsonArray messages || messages.Count == 0)
            return (400, Error("'messages' must be a non-empty array", "invalid_request_error"));
        int maxTokens = request["max_tokens"] is JsonValue mt && mt.TryGetValue(out int m) && m > 0 ? m : 200;

        var contents = messages.Select(msg => (role: (string?)msg?["role"] ?? "user", content: Content(msg?["content"]))).ToList();
        var (context, question) = SplitPrompt(contents);
        var (answer, truncated) = Answer(context, question, maxTokens);

        int promptTokens = contents.Sum(c => Words(c.content).Count);
        int completionTokens = Words(answer).Count;
        return (200, new JsonObject
        {
            ["id"] = "chatcmpl-standin-" + Interlocked.Increment(ref _requests),
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                ["finish_reason"] = truncated ? "length" : "stop"
            }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = promptTokens,
                ["completion_tokens"] = completionTokens,
                ["total_tokens"] = promptTokens + completionTokens
            }
        });
    }

    // A message's content is a string, or (vision form) an array of {type:"text", text} parts.
    static string Content(JsonNode? content)
    {
        if (content is JsonArray parts)
            return string.Join("\n", parts.Select(p => (string?)p?["text"]).Where(t => t != null));
        return content is JsonValue v && v.TryGetValue(out string? s) ? s : "";
    }

    /// <summary>
    /// The question is the text after the last "Question:" label and the context the text before
    /// it in the same message (a system message holds instructions). Without the label, the
    /// question is the last user message (its last line when it is the only message) and the
    /// context every other message.
    /// </summary>
    static (string context, string question) SplitPrompt(List<(string role, string content)> messages)
    {
        for (int i = messages.Count - 1; i >= 0; i--)
        {
            string content = messages[i].content;
            int label = content.LastIndexOf("question:", StringComparison.OrdinalIgnoreCase);
            if (label >= 0)
                return (content.Substring(0, label), content.Substring(label + "question:".Length).Trim());
        }

        int lastUser = messages.FindLastIndex(m => m.role == "user");
        if (lastUser < 0) lastUser = messages.Count - 1;
        var others = messages.Where((m, i) => i != lastUser).Select(m => m.content).ToList();
        string last = messages[lastUser].content.TrimEnd();
        if (others.Count == 0)
        {
            int newline = last.LastIndexOf('\n');
            if (newline >= 0)
            {
                others.Add(last.Substring(0, newline));
                last = last.Substring(newline + 1);
            }
        }
        return (string.Join("\n", others), last.Trim());
    }

    /// <summary>
    /// The context sentences sharing most content words with the question, in their own order
    /// (lines ending in ':' are headings, not sentences); one sentence per 50 tokens of max_tokens
    /// (1 to 8), cut at max_tokens words.
    /// </summary>
    static (string answer, bool truncated) Answer(string context, string question, int maxTokens)
    {
        var questionWords = new HashSet<string>(ContentWords(question));
        var sentences = Regex.Split(context, @"(?<=[.!?])\s+|\r?\n")
            .Select(s => s.Trim()).Where(s => s.Length > 0 && !s.EndsWith(":")).ToList();
        int wanted = Math.Clamp(maxTokens / 50, 1, 8);
        var chosen = sentences
            .Select((s, i) => (s, i, score: ContentWords(s).Distinct().Count(questionWords.Contains)))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score).ThenBy(x => x.i)
            .Take(wanted)
            .OrderBy(x => x.i)
            .Select(x => x.s)
            .ToList();

        string answer = chosen.Count > 0
            ? string.Join(" ", chosen)
            : $"The context says nothing about \"{question}\".";
        var words = answer.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > maxTokens)
            return (string.Join(" ", words.Take(maxTokens)), true);
        return (answer, false);
    }

    static List<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value).ToList();

    static List<string> ContentWords(string text) =>
        Words(text).Where(w => !StopWords.Contains(w)).ToList();
}
