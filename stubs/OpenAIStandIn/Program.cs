// Stand-in for the OpenAI HTTP API, for running and testing the program on this machine without
// the real service. It is a small HTTP server on 127.0.0.1:<port> (first argument) that serves:
//   POST /v1/embeddings        {model, input: string} -> OpenAI's embedding list.
//                              Each vector is a hashed bag of the input's words, normalised, so
//                              texts sharing words get a high cosine similarity.
//   POST /v1/chat/completions  {model, messages, max_tokens, temperature} -> OpenAI's chat result.
//                              The answer is made from the last message (the text before and after
//                              its "Question:" label): the context sentences sharing most words with
//                              the question, fewer of them when max_tokens is small.
// Any Authorization header is accepted. It prints "listening on http://127.0.0.1:<port>/" when ready.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OpenAIStandIn;

public static class Program
{
    const int Dimensions = 256;

    static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "a", "an", "and", "are", "as", "at", "be", "by", "can", "do", "does", "for", "from", "has",
        "have", "how", "i", "in", "is", "it", "its", "me", "of", "on", "or", "that", "the", "this",
        "to", "was", "were", "what", "when", "where", "which", "who", "why", "will", "with", "you"
    };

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
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    static JsonNode Error(string message, string type) =>
        new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = type } };

    static (int status, JsonNode json) Embeddings(JsonNode? request)
    {
        if (request?["input"] is not JsonValue value || !value.TryGetValue(out string? text))
            return (400, Error("'input' must be a string", "invalid_request_error"));

        var embedding = new JsonObject { ["embedding"] = new JsonArray(Embed(text).Select(f => (JsonNode)f).ToArray()) };
        return (200, new JsonObject { ["data"] = new JsonArray(embedding) });
    }

    /// <summary>Hashed bag of the text's content words, scaled to unit length.</summary>
    static float[] Embed(string text)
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
        if (request?["messages"] is not JsonArray messages || messages.Count == 0)
            return (400, Error("'messages' must be a non-empty array", "invalid_request_error"));
        int maxTokens = request["max_tokens"] is JsonValue mt && mt.TryGetValue(out int m) && m > 0 ? m : 200;

        // The question is the text after the last message's "Question:" label, the context the text before it.
        string prompt = (string?)messages[^1]?["content"] ?? "";
        int label = prompt.LastIndexOf("question:", StringComparison.OrdinalIgnoreCase);
        if (label < 0)
            return (400, Error("the last message has no 'Question:'", "invalid_request_error"));
        string answer = Answer(prompt.Substring(0, label), prompt.Substring(label + "question:".Length).Trim(), maxTokens);

        var message = new JsonObject { ["role"] = "assistant", ["content"] = answer };
        return (200, new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = message }) });
    }

    /// <summary>
    /// The context sentences sharing most content words with the question, in their own order
    /// (lines ending in ':' are headings, not sentences); one sentence per 50 tokens of max_tokens
    /// (1 to 8), cut at max_tokens words.
    /// </summary>
    static string Answer(string context, string question, int maxTokens)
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
        return string.Join(" ", words.Take(maxTokens));
    }

    static List<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value).ToList();

    static List<string> ContentWords(string text) =>
        Words(text).Where(w => !StopWords.Contains(w)).ToList();
}
