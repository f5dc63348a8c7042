/*
 * Stand-in for the OpenAI, Anthropic and Google HTTP APIs, so that the library runs on a machine
 * that reaches none of them; it is not a real model. Each endpoint checks its key (401 with a JSON
 * error without one), then answers in that service's wire format by repeating the last user
 * message, with word counts as token usage, as one reply or as server-sent events.
 * Start: dotnet run --project stubs/ProviderApis -- --urls http://127.0.0.1:5099
 */
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();

// OpenAI chat completions: bearer key; "stream": true gives delta chunks, then [DONE].
app.MapPost("/v1/chat/completions", async (HttpContext context) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || authorization.Length == "Bearer ".Length)
        return Unauthorized("missing bearer key");

    var body = (await JsonNode.ParseAsync(context.Request.Body))!;
    var messages = body["messages"]!.AsArray();
    var model = (string?)body["model"];
    var reply = LastUserText(messages.Where(m => (string?)m!["role"] == "user").Select(m => (string?)m!["content"]));
    var id = $"chatcmpl-{Guid.NewGuid():N}";
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    if ((bool?)body["stream"] == true)
    {
        var pieces = Pieces(reply);
        var events = pieces.Select((piece, i) => (object)new
        {
            id, @object = "chat.completion.chunk", created, model,
            choices = new[] { new { index = 0, delta = new { role = "assistant", content = piece },
                finish_reason = i == pieces.Count - 1 ? "stop" : null } }
        });
        return Results.Stream(stream => WriteEventsAsync(stream, events, true), "text/event-stream");
    }

    var prompt = WordCount(messages.Select(m => (string?)m!["content"]));
    return Results.Json(new
    {
        id, @object = "chat.completion", created, model,
        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
        usage = new { prompt_tokens = prompt, completion_tokens = WordCount([reply]),
            total_tokens = prompt + WordCount([reply]) }
    });
});

// Anthropic messages: x-api-key; the system text counts toward the prompt.
app.MapPost("/v1/messages", async (HttpContext context) =>
{
    if (string.IsNullOrEmpty(context.Request.Headers["x-api-key"]))
        return Unauthorized("missing x-api-key");

    var body = (await JsonNode.ParseAsync(context.Request.Body))!;
    var messages = body["messages"]!.AsArray();
    var reply = LastUserText(messages.Where(m => (string?)m!["role"] == "user").Select(m => (string?)m!["content"]));
    var prompt = WordCount(messages.Select(m => (string?)m!["content"]).Append((string?)body["system"]));
    return Results.Json(new
    {
        id = $"msg_{Guid.NewGuid():N}", type = "message", role = "assistant", model = (string?)body["model"],
        content = new[] { new { type = "text", text = reply } },
        stop_reason = "end_turn",
        usage = new { input_tokens = prompt, output_tokens = WordCount([reply]) }
    });
});

// Google generateContent and streamGenerateContent (alt=sse): key in the query string.
app.MapPost("/v1beta/models/{call}", async (HttpContext context, string call) =>
{
    if (string.IsNullOrEmpty(context.Request.Query["key"]))
        return Unauthorized("missing key query parameter");

    var body = (await JsonNode.ParseAsync(context.Request.Body))!;
    var contents = body["contents"]!.AsArray();
    static string PartsText(JsonNode? content) => string.Concat(content!["parts"]!.AsArray().Select(p => (string?)p!["text"]));
    var reply = LastUserText(contents.Where(c => (string?)c!["role"] == "user").Select(PartsText));
    var prompt = WordCount(contents.Select(PartsText));

    object Chunk(string text, bool last) => new
    {
        candidates = new[] { new { content = new { role = "model", parts = new[] { new { text } } },
            finishReason = last ? "STOP" : null } },
        usageMetadata = new { promptTokenCount = prompt, candidatesTokenCount = WordCount([reply]),
            totalTokenCount = prompt + WordCount([reply]) }
    };

    if (call.EndsWith(":streamGenerateContent"))
    {
        var pieces = Pieces(reply);
        return Results.Stream(stream => WriteEventsAsync(stream, pieces.Select((p, i) => Chunk(p, i == pieces.Count - 1)), false),
            "text/event-stream");
    }

    return call.EndsWith(":generateContent") ? Results.Json(Chunk(reply, true)) : Results.NotFound();
});

app.Run();

static IResult Unauthorized(string message) =>
    Results.Json(new { error = new { type = "authentication_error", message } }, statusCode: 401);

static string LastUserText(IEnumerable<string?> userTexts) => userTexts.LastOrDefault() ?? string.Empty;

static int WordCount(IEnumerable<string?> texts) =>
    texts.Sum(t => (t ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

// Splits a reply into words, each after the first keeping its leading space, so the pieces join back to it.
static List<string> Pieces(string reply) =>
    reply.Split(' ').Select((word, i) => i == 0 ? word : " " + word).ToList();

// Writes each event as a "data: " line with a blank line after it, flushing each so it arrives on its own.
static async Task WriteEventsAsync(Stream stream, IEnumerable<object> events, bool done)
{
    var writer = new StreamWriter(stream);
    foreach (var item in events)
    {
        await writer.WriteAsync($"data: {JsonSerializer.Serialize(item)}\n\n");
        await writer.FlushAsync();
        await Task.Delay(50);
    }

    if (done)
        await writer.WriteAsync("data: [DONE]\n\n");
    await writer.FlushAsync();
}
