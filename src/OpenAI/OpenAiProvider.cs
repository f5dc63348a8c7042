/*
 * Sends chat-completion requests to the OpenAI chat completions URL, or to an endpoint set in the
 * config, and turns the replies into AiResponse objects. The single-reply and streaming paths
 * build the same JSON body through ConvertToOpenAiRequest and wrap it with the base class's client
 * and request helpers. ParseSuccessResponseAsync overrides the base class hook that reads a full
 * reply body. Streaming reads server-sent event lines from the open response and parses each data
 * line into a partial response that holds deltas instead of messages.
 */
using Lorvivio.AIG.Core.Models;
using Lorvivio.AIG.Providers.Base;
using System.Runtime.CompilerServices;

namespace Lorvivio.AIG.Providers.OpenAI;

/// <summary>
/// OpenAI provider implementation
/// </summary>
public class OpenAiProvider : BaseAiProvider
{
    public OpenAiProvider(IHttpClientFactory httpClientFactory) : base(httpClientFactory)
    {
    }

    public override string ProviderName => "openai";

    public override string GetDefaultEndpoint() => "https://api.openai.com/v1/chat/completions";

    public override async Task<AiResponse> SendCompletionAsync(AiRequest request, ProviderConfig config,
        CancellationToken cancellationToken = default)
    {
        // A configured endpoint is used as-is in place of the default, so it must be the full
        // chat-completions URL rather than a base address.
        var endpoint = config.ApiEndpoint ?? GetDefaultEndpoint();
        var httpClient = CreateHttpClient(config);

        // For custom endpoints, preserve the full model name; for OpenAI, strip the provider prefix
        var preserveFullModelName = config.ApiEndpoint != null && !config.ApiEndpoint.Contains("api.openai.com");
        // preserveFullModelName is true only when an endpoint is configured and its text does not
        // contain api.openai.com, and it decides how the model prefix is cut in
        // ConvertToOpenAiRequest.
        var requestBody = ConvertToOpenAiRequest(request, preserveFullModelName);
        var httpRequest = CreateRequestMessage(HttpMethod.Post, endpoint, config, requestBody);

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

    protected override async Task<AiResponse> ParseSuccessResponseAsync(string rawJson, string model,
        CancellationToken cancellationToken = default)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(rawJson);
        var root = doc.RootElement;

        // GetProperty throws when id or model is missing, and likewise when a choice lacks index
        // or message, while created, finish_reason and usage are optional.
        var response = new AiResponse
        {
            Id = root.GetProperty("id").GetString() ?? string.Empty,
            Model = root.GetProperty("model").GetString() ?? model,
            Provider = ProviderName,
            RawResponse = rawJson,
            Created = root.TryGetProperty("created", out var created) ? created.GetInt64() : null,
            Choices = new List<Choice>()
        };

        // Parse choices
        if (root.TryGetProperty("choices", out var choicesElement))
        {
            foreach (var choiceElement in choicesElement.EnumerateArray())
            {
                var choice = new Choice
                {
                    Index = choiceElement.GetProperty("index").GetInt32(),
                    Message = ParseMessage(choiceElement.GetProperty("message")),
                    FinishReason = choiceElement.TryGetProperty("finish_reason", out var finishReason)
                        ? finishReason.GetString()
                        : null
                };

                response.Choices.Add(choice);
            }
        }

        // Parse usage
        if (root.TryGetProperty("usage", out var usageElement))
        {
            // Each count stays null when its field is absent, so usage {"prompt_tokens":12} gives
            // 12, null and null.
            response.Usage = new Usage
            {
                PromptTokens = usageElement.TryGetProperty("prompt_tokens", out var promptTokens)
                    ? promptTokens.GetInt32()
                    : null,
                CompletionTokens = usageElement.TryGetProperty("completion_tokens", out var completionTokens)
                    ? completionTokens.GetInt32()
                    : null,
                TotalTokens = usageElement.TryGetProperty("total_tokens", out var totalTokens)
                    ? totalTokens.GetInt32()
                    : null
            };
        }

        return response;
    }

    /// <summary>
    /// Reads each choice's delta into Delta and leaves Message unset, and unlike the full-reply
    /// parser it records no usage, created time or raw JSON.
    /// </summary>
    private async Task<AiResponse> ParseStreamChunkAsync(string json, string model,
        CancellationToken cancellationToken)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;

        var response = new AiResponse
        {
            Id = root.GetProperty("id").GetString() ?? string.Empty,
            Model = root.GetProperty("model").GetString() ?? model,
            Provider = ProviderName,
            Choices = new List<Choice>()
        };

        // Parse streaming choices
        if (root.TryGetProperty("choices", out var choicesElement))
        {
            foreach (var choiceElement in choicesElement.EnumerateArray())
            {
                // A missing delta gives null, while an empty delta object gives a Message whose
                // fields keep their defaults.
                var delta = choiceElement.TryGetProperty("delta", out var deltaElement)
                    ? ParseMessage(deltaElement)
                    : null;

                var choice = new Choice
                {
                    Index = choiceElement.GetProperty("index").GetInt32(),
                    Delta = delta,
                    FinishReason = choiceElement.TryGetProperty("finish_reason", out var finishReason)
                        ? finishReason.GetString()
                        : null
                };

                response.Choices.Add(choice);
            }
        }

        return response;
    }

    /// <summary>
    /// Wraps the chunk parser so that one malformed data line becomes an error response carrying
    /// that raw line, and the read loop then moves on to the next line.
    /// </summary>
    private async Task<AiResponse> ParseStreamChunkSafeAsync(string json, string model,
        CancellationToken cancellationToken)
    {
        try
        {
            return await ParseStreamChunkAsync(json, model, cancellationToken);
        }
        catch (Exception ex)
        {
            return CreateErrorResponse(model, $"Failed to parse chunk: {ex.Message}", json);
        }
    }

    /// <summary>
    /// Returns null for a JSON null or undefined element and otherwise copies role, content and
    /// name when present. A null role or content string becomes empty, so a reply with content null
    /// yields Content "".
    /// </summary>
    private Message? ParseMessage(System.Text.Json.JsonElement messageElement)
    {
        if (messageElement.ValueKind == System.Text.Json.JsonValueKind.Null ||
            messageElement.ValueKind == System.Text.Json.JsonValueKind.Undefined)
            return null;

        var message = new Message();

        if (messageElement.TryGetProperty("role", out var roleElement))
            message.Role = roleElement.GetString() ?? string.Empty;

        if (messageElement.TryGetProperty("content", out var contentElement))
            message.Content = contentElement.GetString() ?? string.Empty;

        if (messageElement.TryGetProperty("name", out var nameElement))
            message.Name = nameElement.GetString();

        return message;
    }

    private Dictionary<string, object> ConvertToOpenAiRequest(AiRequest request,
        bool preserveFullModelName = false)
    {
        // Strip the provider prefix from the model name for OpenAI API
        string openAiModel;
        // With preserveFullModelName, everything after the first slash is kept, so
        // "together/meta-llama/Llama-3" becomes "meta-llama/Llama-3". Otherwise only the second
        // segment is taken, which gives "meta-llama". A name with no slash, such as "gpt-4o",
        // passes through unchanged.
        if (preserveFullModelName && request.Model.Contains('/'))
        {
            var slashIndex = request.Model.IndexOf('/');
            openAiModel = request.Model.Substring(slashIndex + 1);
        }
        else
        {
            openAiModel = request.Model.Contains('/') ? request.Model.Split('/')[1] : request.Model;
        }

        var openAiRequest = new Dictionary<string, object>
        {
            ["model"] = openAiModel,
            ["messages"] = request.Messages
        };

        // Optional settings are added only when set, so unset values are absent from the body
        // rather than sent as null.
        if (request.Temperature.HasValue)
            openAiRequest["temperature"] = request.Temperature.Value;

        if (request.MaxTokens.HasValue)
            openAiRequest["max_tokens"] = request.MaxTokens.Value;

        if (request.TopP.HasValue)
            openAiRequest["top_p"] = request.TopP.Value;

        if (request.FrequencyPenalty.HasValue)
            openAiRequest["frequency_penalty"] = request.FrequencyPenalty.Value;

        if (request.PresencePenalty.HasValue)
            openAiRequest["presence_penalty"] = request.PresencePenalty.Value;

        // Stop is sent only when the list is non-null and holds at least one entry.
        if (request.Stop?.Any() == true)
            openAiRequest["stop"] = request.Stop;

        // This mirrors the request flag, and the streaming path overwrites it with true.
        openAiRequest["stream"] = request.Stream;

        return openAiRequest;
    }

    /// <summary>
    /// Override streaming to use true SSE parsing
    /// </summary>
    public override async IAsyncEnumerable<AiResponse> SendCompletionStreamAsync(AiRequest request,
        ProviderConfig config, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var endpoint = config.ApiEndpoint ?? GetDefaultEndpoint();
        var httpClient = CreateHttpClient(config);

        // For custom endpoints, preserve the full model name; for OpenAI, strip the provider prefix
        var preserveFullModelName = config.ApiEndpoint != null && !config.ApiEndpoint.Contains("api.openai.com");
        var requestBody = ConvertToOpenAiRequest(request, preserveFullModelName);
        requestBody["stream"] = true; // Ensure streaming is enabled

        var httpRequest = CreateRequestMessage(HttpMethod.Post, endpoint, config, requestBody);

        HttpResponseMessage? httpResponse = null;

        // The try has only a finally because C# forbids yield return inside a try that has a
        // catch. Failures in SendAsync or while reading therefore reach the caller as exceptions,
        // unlike in SendCompletionAsync, and only per-chunk parse errors are turned into
        // responses.
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body can be read line by
            // line while the server is still sending.
            httpResponse = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            // A failing status yields a single error response holding the status code and body
            // text, then ends the stream.
            if (!httpResponse.IsSuccessStatusCode)
            {
                var errorContent = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
                yield return CreateErrorResponse(request.Model, $"HTTP {(int)httpResponse.StatusCode}: {errorContent}");
                yield break;
            }

            await using var stream = await httpResponse.Content.ReadAsStreamAsync(cancellationToken);
            using var reader = new StreamReader(stream);

            // Checking the token on each pass ends the stream quietly when it is cancelled between
            // lines, while cancellation during ReadLineAsync surfaces as an exception.
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(cancellationToken);
                // A null line means the server closed the body without sending the done marker.
                if (line == null)
                    break;

                // Only lines starting with "data: ", space included, carry payloads, so blank
                // separators and other server-sent event lines are skipped.
                if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data: "))
                    continue;

                // Drops the six-character "data: " prefix, so "data: [DONE]" leaves "[DONE]", the
                // end marker.
                var data = line.Substring(6);
                if (data == "[DONE]")
                    break;

                var chunk = await ParseStreamChunkSafeAsync(data, request.Model, cancellationToken);
                if (chunk != null)
                    yield return chunk;
            }
        }
        finally
        {
            // This also runs when the consumer stops enumerating early, because disposing an async
            // iterator runs its pending finally blocks.
            httpResponse?.Dispose();
        }
    }
}
