/*
 * Converts gateway chat requests into the generative language service's JSON body and sends them
 * as a single generateContent call or as a streamGenerateContent call read as server-sent events.
 * Both paths share the same model-name trimming, URL building and request conversion. The single
 * call passes status and body to the inherited HandleResponseAsync. The streaming path parses each
 * "data: " line itself through a wrapper that turns parse exceptions into error responses. The API
 * key travels in the query string, not in a header.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Lorvivio.AIG.Core;
using Lorvivio.AIG.Core.Models;
using Lorvivio.AIG.Providers.Base;

namespace Lorvivio.AIG.Providers.Google;

public class GoogleProvider : BaseAiProvider
{
    public GoogleProvider(IHttpClientFactory httpClientFactory) : base(httpClientFactory)
    {
    }

    public override string ProviderName => "google";

    public override string GetDefaultEndpoint()
    {
        return "https://generativelanguage.googleapis.com/v1beta/models";
    }

    public override async Task<AiResponse> SendCompletionAsync(
        AiRequest request,
        ProviderConfig config,
        CancellationToken cancellationToken = default)
    {
        // Keeps only the segment after the first slash, so "google/model-a" becomes "model-a";
        // with more slashes, "a/b/c" yields just "b".
        var modelName = request.Model.Contains('/') ? 
            request.Model.Split('/')[1] : 
            request.Model;

        // A null ApiEndpoint falls back to the default base, and the key is appended as a query
        // parameter, so the full URI carries the secret.
        var uri = $"{config.ApiEndpoint ?? GetDefaultEndpoint()}/{modelName}:generateContent?key={config.ApiKey}";
        var httpClient = CreateHttpClient(config);

        var googleRequest = ConvertToGoogleRequest(request);
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, uri);
        var json = JsonSerializer.Serialize(googleRequest, JsonOptions);
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

        try
        {
            var response = await httpClient.SendAsync(httpRequest, cancellationToken);
            // The body is read before any status check so that error payloads reach
            // HandleResponseAsync along with the status.
            var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

            return await HandleResponseAsync(response, responseJson, request.Model, cancellationToken);
        }
        catch (Exception ex)
        {
            // Network failures, cancellation and anything thrown inside HandleResponseAsync all
            // come back as an error response instead of an exception.
            return CreateErrorResponse(request.Model, $"Request failed: {ex.Message}");
        }
    }

    protected override async Task<AiResponse> ParseSuccessResponseAsync(
        string rawJson,
        string model,
        CancellationToken cancellationToken = default)
    {
        using var doc = JsonDocument.Parse(rawJson);
        var root = doc.RootElement;

        // A fresh GUID is made on every parse, so each streamed chunk gets its own Id rather than
        // one shared per reply.
        var response = new AiResponse
        {
            Id = Guid.NewGuid().ToString(),
            Model = model,
            Provider = ProviderName,
            RawResponse = rawJson,
            Content = new List<ContentItem>()
        };

        // Parse Google's response
        if (root.TryGetProperty("candidates", out var candidates))
        {
            // Text parts of every candidate are appended in order into one Content list, so
            // several candidates merge into a single reply.
            foreach (var candidate in candidates.EnumerateArray())
            {
                if (candidate.TryGetProperty("content", out var content) &&
                    content.TryGetProperty("parts", out var parts))
                {
                    foreach (var part in parts.EnumerateArray())
                    {
                        // Parts without a "text" property are skipped silently.
                        if (part.TryGetProperty("text", out var textElement))
                        {
                            response.Content.Add(new ContentItem
                            {
                                Type = "text",
                                Text = textElement.GetString() ?? string.Empty
                            });
                        }
                    }
                }

                // Get finish reason
                if (candidate.TryGetProperty("finishReason", out var finishReason))
                {
                    // Each candidate overwrites StopReason, so the last candidate with a
                    // finishReason decides it.
                    response.StopReason = finishReason.GetString();
                }
            }
        }

        // Extract usage metadata
        if (root.TryGetProperty("usageMetadata", out var usageMetadata))
        {
            // Each count stays null when its property is missing; GetInt32 throws on non-integer
            // values, which the safe wrapper turns into an error response.
            response.Usage = new Usage
            {
                PromptTokens = usageMetadata.TryGetProperty("promptTokenCount", out var promptTokens) ? promptTokens.GetInt32() : null,
                CompletionTokens = usageMetadata.TryGetProperty("candidatesTokenCount", out var completionTokens) ? completionTokens.GetInt32() : null,
                TotalTokens = usageMetadata.TryGetProperty("totalTokenCount", out var totalTokens) ? totalTokens.GetInt32() : null
            };
        }

        return response;
    }

    private Dictionary<string, object> ConvertToGoogleRequest(AiRequest request)
    {
        var contents = new List<Dictionary<string, object>>();

        foreach (var message in request.Messages)
        {
            // Every role other than "assistant", system messages included, is sent as "user".
            var role = message.Role == "assistant" ? "model" : "user";

            contents.Add(new Dictionary<string, object>
            {
                ["role"] = role,
                ["parts"] = new List<Dictionary<string, string>>
                {
                    new() { ["text"] = message.Content }
                }
            });
        }

        var googleRequest = new Dictionary<string, object>
        {
            ["contents"] = contents
        };

        // Add generation config
        var generationConfig = new Dictionary<string, object>();
        
        if (request.Temperature.HasValue)
            generationConfig["temperature"] = request.Temperature.Value;
        
        if (request.MaxTokens.HasValue)
            generationConfig["maxOutputTokens"] = request.MaxTokens.Value;
        
        if (request.TopP.HasValue)
            generationConfig["topP"] = request.TopP.Value;
        
        if (request.TopK.HasValue)
            generationConfig["topK"] = request.TopK.Value;
            
        // A null or empty Stop list adds no stopSequences key.
        if (request.Stop?.Any() == true)
            generationConfig["stopSequences"] = request.Stop;

        // With no sampling options set, generationConfig is left out of the body entirely.
        if (generationConfig.Any())
            googleRequest["generationConfig"] = generationConfig;

        return googleRequest;
    }

    /// <summary>
    /// Used by the streaming path, where a malformed chunk becomes an error item that carries the
    /// raw JSON, and reading of the stream continues.
    /// </summary>
    private async Task<AiResponse> ParseSuccessResponseSafeAsync(
        string rawJson, 
        string model, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await ParseSuccessResponseAsync(rawJson, model, cancellationToken);
        }
        catch (Exception ex)
        {
            return CreateErrorResponse(model, $"Failed to parse response: {ex.Message}", rawJson);
        }
    }

    public override async IAsyncEnumerable<AiResponse> SendCompletionStreamAsync(
        AiRequest request,
        ProviderConfig config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Same model trimming as the single call; the streaming URI adds alt=sse so the service
        // answers with server-sent events.
        var modelName = request.Model.Contains('/') ? 
            request.Model.Split('/')[1] : 
            request.Model;

        // Use streaming endpoint
        var uri = $"{config.ApiEndpoint ?? GetDefaultEndpoint()}/{modelName}:streamGenerateContent?key={config.ApiKey}&alt=sse";
        var httpClient = CreateHttpClient(config);

        var googleRequest = ConvertToGoogleRequest(request);
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, uri);
        var json = JsonSerializer.Serialize(googleRequest, JsonOptions);
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

        HttpResponseMessage? response = null;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is read incrementally
            // rather than buffered whole.
            response = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            
            // A non-success status yields exactly one error item with the status code and body,
            // then ends the sequence.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                yield return CreateErrorResponse(request.Model, $"HTTP {(int)response.StatusCode}: {error}");
                yield break;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var reader = new StreamReader(stream);

            string? line;
            // Unlike the single call, exceptions from sending or reading are not caught here and
            // reach the consumer of the enumeration.
            while ((line = await reader.ReadLineAsync(cancellationToken)) != null)
            {
                // Blank lines and any line not starting with "data: " (with its space) are
                // ignored.
                if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data: "))
                    continue;

                // Six characters is the length of "data: ".
                var jsonStr = line.Substring(6); // Remove "data: " prefix
                var parsedResponse = await ParseSuccessResponseSafeAsync(jsonStr, request.Model, cancellationToken);
                if (parsedResponse != null)
                {
                    yield return parsedResponse;
                }

                // Checked after each yield so a cancelled consumer stops before the next line is
                // read.
                if (cancellationToken.IsCancellationRequested)
                    break;
            }
        }
        finally
        {
            // Runs when the stream ends, on an exception, or when the consumer stops enumerating
            // early.
            response?.Dispose();
        }
    }
}
