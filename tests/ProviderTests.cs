/*
 * Tests of the provider jobs through ProviderFactory, as a caller uses it: lookups, "provider/model"
 * splitting, and one reply and a stream for each provider. HTTP goes to a handler inside the tests
 * that records each request and answers with the text it is given, never to a real host.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Lorvivio.AIG.Core.Enums;
using Lorvivio.AIG.Core.Models;
using Lorvivio.AIG.Providers;

namespace Lorvivio.AIG.Providers.Tests;

public class ProviderTests
{
    /// <summary>
    /// Answers every request with one status and body, and keeps the last request and its body.
    /// </summary>
    private sealed class RecordingHandler(HttpStatusCode status, string body) : HttpMessageHandler, IHttpClientFactory
    {
        public HttpRequestMessage? Request { get; private set; }
        public JsonElement Body { get; private set; }

        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            Body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement;
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) };
        }
    }

    private static readonly ProviderConfig Config = new() { ApiEndpoint = "http://127.0.0.1:5099/v1/test", ApiKey = "k1" };

    private static AiRequest Request(string model, params (string role, string content)[] messages) => new()
    {
        Model = model,
        Messages = messages.Select(m => new Message { Role = m.role, Content = m.content }).ToList()
    };

    private static async Task<List<AiResponse>> StreamAsync(string provider, RecordingHandler handler, AiRequest request)
    {
        var items = new List<AiResponse>();
        await foreach (var item in new ProviderFactory(handler).GetProvider(provider).SendCompletionStreamAsync(request, Config))
            items.Add(item);
        return items;
    }

    [Fact]
    public void GetProvider_ByName_IgnoresCaseAndRejectsEmptyAndUnknownNames()
    {
        var factory = new ProviderFactory(new RecordingHandler(HttpStatusCode.OK, ""));

        Assert.Same(factory.GetProvider("openai"), factory.GetProvider("OpenAI"));
        Assert.Throws<ArgumentException>(() => factory.GetProvider(""));
        var unknown = Assert.Throws<NotSupportedException>(() => factory.GetProvider("mistral"));
        Assert.Contains("openai, anthropic, google", unknown.Message);
    }

    [Theory]
    [InlineData(AiProvider.OpenAI, "openai")]
    [InlineData(AiProvider.Anthropic, "anthropic")]
    [InlineData(AiProvider.Google, "google")]
    public void GetProvider_ByEnum_GivesThatProvider(AiProvider provider, string name)
    {
        var factory = new ProviderFactory(new RecordingHandler(HttpStatusCode.OK, ""));

        Assert.Same(factory.GetProvider(name), factory.GetProvider(provider));
    }

    [Fact]
    public void ParseProviderModel_SplitsAtFirstSlashAndRejectsMissingParts()
    {
        var factory = new ProviderFactory(new RecordingHandler(HttpStatusCode.OK, ""));

        Assert.Equal(("openai", "gpt-4o"), factory.ParseProviderModel("openai/gpt-4o"));
        Assert.Equal(("together", "meta-llama/Llama-3"), factory.ParseProviderModel("together/meta-llama/Llama-3"));
        foreach (var bad in new[] { "gpt-4o", "/gpt-4o", "openai/" })
            Assert.Contains("provider/model", Assert.Throws<ArgumentException>(() => factory.ParseProviderModel(bad)).Message);
    }

    [Fact]
    public async Task OpenAi_OneReply_ParsesChoiceAndUsage_AndSendsOnlySetSettings()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK,
            """{"id":"c1","model":"gpt-4o","choices":[{"index":0,"message":{"role":"assistant","content":"Hi"},"finish_reason":"stop"}],"usage":{"prompt_tokens":3,"completion_tokens":1,"total_tokens":4}}""");
        var request = Request("together/meta-llama/Llama-3", ("user", "Hi"));
        request.Temperature = 0.5;

        var reply = await new ProviderFactory(handler).GetProvider("openai").SendCompletionAsync(request, Config);

        Assert.Null(reply.Error);
        Assert.Equal("Hi", reply.Choices[0].Message!.Content);
        Assert.Equal("stop", reply.Choices[0].FinishReason);
        Assert.Equal(4, reply.Usage!.TotalTokens);
        Assert.Equal("Bearer k1", handler.Request!.Headers.Authorization!.ToString());
        // A custom endpoint keeps everything after the provider prefix.
        Assert.Equal("meta-llama/Llama-3", handler.Body.GetProperty("model").GetString());
        Assert.Equal("""[{"role":"user","content":"Hi"}]""", handler.Body.GetProperty("messages").GetRawText());
        Assert.Equal(0.5, handler.Body.GetProperty("temperature").GetDouble());
        Assert.False(handler.Body.TryGetProperty("max_tokens", out _));
        Assert.False(handler.Body.TryGetProperty("stop", out _));
    }

    [Fact]
    public async Task OpenAi_Stream_YieldsDeltasUntilDone_AndTurnsAMalformedChunkIntoAnErrorItem()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, """
            data: {"id":"c1","model":"gpt-4o","choices":[{"index":0,"delta":{"content":"Hel"}}]}

            data: {not json

            data: {"id":"c1","model":"gpt-4o","choices":[{"index":0,"delta":{"content":"lo"},"finish_reason":"stop"}]}

            data: [DONE]

            data: {"id":"late","model":"gpt-4o","choices":[]}
            """);

        var items = await StreamAsync("openai", handler, Request("openai/gpt-4o", ("user", "Hello")));

        Assert.True(handler.Body.GetProperty("stream").GetBoolean());
        Assert.Equal(3, items.Count);
        Assert.Equal("Hel", items[0].Choices[0].Delta!.Content);
        Assert.Equal("{not json", items[1].RawResponse);
        Assert.NotNull(items[1].Error);
        Assert.Equal("lo", items[2].Choices[0].Delta!.Content);
        Assert.Equal("stop", items[2].Choices[0].FinishReason);
    }

    [Fact]
    public async Task FailingStatus_GivesAnErrorResponse_InOneReplyAndStream()
    {
        var handler = new RecordingHandler(HttpStatusCode.Unauthorized, """{"error":"no key"}""");
        var request = Request("openai/gpt-4o", ("user", "Hi"));

        var reply = await new ProviderFactory(handler).GetProvider("openai").SendCompletionAsync(request, Config);
        var items = await StreamAsync("openai", handler, request);

        Assert.Equal("""HTTP 401: {"error":"no key"}""", reply.Error);
        Assert.Equal(reply.Error, Assert.Single(items).Error);
    }

    private const string GoogleReply =
        """{"candidates":[{"content":{"role":"model","parts":[{"text":"Hi"}]},"finishReason":"STOP"}],"usageMetadata":{"promptTokenCount":2,"candidatesTokenCount":1,"totalTokenCount":3}}""";

    [Fact]
    public async Task Google_OneReply_MapsRolesAndSendsKeyInQuery()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, GoogleReply);
        var request = Request("google/gemini-1.5-flash", ("system", "Be brief"), ("assistant", "Yes"), ("user", "Hi"));

        var reply = await new ProviderFactory(handler).GetProvider("google").SendCompletionAsync(request, Config);

        Assert.Equal("http://127.0.0.1:5099/v1/test/gemini-1.5-flash:generateContent?key=k1", handler.Request!.RequestUri!.ToString());
        Assert.Equal(["user", "model", "user"],
            handler.Body.GetProperty("contents").EnumerateArray().Select(c => c.GetProperty("role").GetString()));
        Assert.False(handler.Body.TryGetProperty("generationConfig", out _));
        Assert.Equal("Hi", Assert.Single(reply.Content).Text);
        Assert.Equal("STOP", reply.StopReason);
        Assert.Equal(3, reply.Usage!.TotalTokens);
    }

    [Fact]
    public async Task Google_Stream_ReadsEachServerSentEvent()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK,
            """
            data: {"candidates":[{"content":{"parts":[{"text":"Hel"}]}}]}

            data: {"candidates":[{"content":{"parts":[{"text":"lo"}]},"finishReason":"STOP"}]}
            """);

        var items = await StreamAsync("google", handler, Request("google/gemini-1.5-flash", ("user", "Hello")));

        Assert.EndsWith(":streamGenerateContent?key=k1&alt=sse", handler.Request!.RequestUri!.ToString());
        Assert.Equal(["Hel", "lo"], items.Select(i => i.Content[0].Text));
        Assert.Equal("STOP", items[1].StopReason);
    }

    private const string AnthropicReply =
        """{"id":"m1","model":"claude-3-haiku","content":[{"type":"text","text":"Hi"}],"stop_reason":"end_turn","usage":{"input_tokens":2,"output_tokens":1}}""";

    [Fact]
    public async Task Anthropic_OneReply_SendsSystemTextAndDefaultMaxTokensWithItsHeaders()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, AnthropicReply);
        var request = Request("anthropic/claude-3-haiku", ("system", "Be brief"), ("user", "Hi"));

        var reply = await new ProviderFactory(handler).GetProvider("anthropic").SendCompletionAsync(request, Config);

        Assert.Equal("k1", handler.Request!.Headers.GetValues("x-api-key").Single());
        Assert.Equal("2023-06-01", handler.Request.Headers.GetValues("anthropic-version").Single());
        Assert.Null(handler.Request.Headers.Authorization);
        Assert.Equal("claude-3-haiku", handler.Body.GetProperty("model").GetString());
        Assert.Equal("Be brief", handler.Body.GetProperty("system").GetString());
        Assert.Equal("""[{"role":"user","content":"Hi"}]""", handler.Body.GetProperty("messages").GetRawText());
        Assert.Equal(1024, handler.Body.GetProperty("max_tokens").GetInt32());
        Assert.False(handler.Body.TryGetProperty("temperature", out _));
        Assert.Equal("Hi", Assert.Single(reply.Content).Text);
        Assert.Equal("end_turn", reply.StopReason);
        Assert.Equal(3, reply.Usage!.TotalTokens);
    }

    [Fact]
    public async Task Anthropic_Stream_YieldsTheOneReply()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, AnthropicReply);

        var items = await StreamAsync("anthropic", handler, Request("anthropic/claude-3-haiku", ("user", "Hi")));

        Assert.Equal("Hi", Assert.Single(items).Content[0].Text);
    }
}
