/*
 * Sends chat-completion requests to the Anthropic messages URL, or to an endpoint set in the
 * config, and turns the replies into AiResponse objects whose Content holds the text blocks.
 * System messages travel as the top-level "system" text, the key in the x-api-key header, and
 * streaming is the base class's default of one reply.
 */
using System.Text.Json;
using Lorvivio.AIG.Core.Models;
using Lorvivio.AIG.Providers.Base;

namespace Lorvivio.AIG.Providers.Anthropic;

/// <summary>
/// Anthropic provider implementation
/// </summary>
public class AnthropicProvider : BaseAiProvider
{
    /// <summary>
    /// Sent as max_tokens when the request sets none, because the messages API requires it.
    /// </summary>
    private const int DefaultMaxTokens = 1024;

    public AnthropicProvider(IHttpClientFactory httpClientFactory) : base(httpClientFactory)
    {
    }

    public override string ProviderName => "anthropic";

    public override string GetDefaultEndpoint() => "https://api.anthropic.com/v1/messages";

    public override async Task<AiResponse> SendCompletionAsync(AiRequest request, ProviderConfig config,
        CancellationToken cancellationToken = default)
    {
        var endpoint = config.ApiEndpoint ?? GetDefaultEndpoint();
        var httpClient = CreateHttpClient(config);

        // The key goes in x-api-key instead of the bearer header that the base class sets.
        var httpRequest = CreateRequestMessage(HttpMethod.Post, endpoint, config, ConvertToAnthropicRequest(request));
        httpRequest.Headers.Authorization = null;
        httpRequest.Headers.Add("x-api-key", config.ApiKey);
        httpRequest.Headers.Add("anthropic-version", "2023-06-01");

        try
        {
            var response = await httpClient.SendAsync(httpRequest, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            return await HandleResponseAsync(response, responseContent, request.Model, cancellationToken);
        }
        catch (Exception ex)
        {
            return CreateErrorResponse(request.Model, $"Request failed: {ex.Message}");
        }
    }

    protected override Task<AiResponse> ParseSuccessResponseAsync(string rawJson, string model,
        CancellationToken cancellationToken = default)
    {
        using var doc = JsonDocument.Parse(rawJson);
        var root = doc.RootElement;

        var response = new AiResponse
        {
            Id = root.GetProperty("id").GetString() ?? string.Empty,
            Model = root.GetProperty("model").GetString() ?? model,
            Provider = ProviderName,
            RawResponse = rawJson,
            StopReason = root.TryGetProperty("stop_reason", out var stopReason) ? stopReason.GetString() : null
        };

        // Blocks without text, such as tool calls, are skipped.
        if (root.TryGetProperty("content", out var contentElement))
        {
            foreach (var block in contentElement.EnumerateArray())
            {
                if (block.TryGetProperty("text", out var textElement))
                {
                    response.Content.Add(new ContentItem
                    {
                        Type = block.TryGetProperty("type", out var type) ? type.GetString() ?? "text" : "text",
                        Text = textElement.GetString() ?? string.Empty
                    });
                }
            }
        }

        // The total is the sum of input and output tokens, and null when either is missing.
        if (root.TryGetProperty("usage", out var usageElement))
        {
            int? input = usageElement.TryGetProperty("input_tokens", out var inputTokens) ? inputTokens.GetInt32() : null;
            int? output = usageElement.TryGetProperty("output_tokens", out var outputTokens) ? outputTokens.GetInt32() : null;
            response.Usage = new Usage { PromptTokens = input, CompletionTokens = output, TotalTokens = input + output };
        }

        return Task.FromResult(response);
    }

    private Dictionary<string, object> ConvertToAnthropicRequest(AiRequest request)
    {
        // Keeps only the segment after the first slash, as the sibling providers do.
        var model = request.Model.Contains('/') ? request.Model.Split('/')[1] : request.Model;

        var anthropicRequest = new Dictionary<string, object>
        {
            ["model"] = model,
            ["messages"] = request.Messages.Where(m => m.Role != "system")
                .Select(m => new { role = m.Role, content = m.Content }).ToList(),
            ["max_tokens"] = request.MaxTokens ?? DefaultMaxTokens
        };

        // System messages are not allowed in the list; their texts are joined into "system".
        var system = request.Messages.Where(m => m.Role == "system").Select(m => m.Content).ToList();
        if (system.Count > 0)
            anthropicRequest["system"] = string.Join("\n", system);

        if (request.Temperature.HasValue)
            anthropicRequest["temperature"] = request.Temperature.Value;

        if (request.TopP.HasValue)
            anthropicRequest["top_p"] = request.TopP.Value;

        if (request.TopK.HasValue)
            anthropicRequest["top_k"] = request.TopK.Value;

        if (request.Stop?.Any() == true)
            anthropicRequest["stop_sequences"] = request.Stop;

        return anthropicRequest;
    }
}
