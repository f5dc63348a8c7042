/*
 * What a caller sends: the chat request with its messages and sampling settings, and the
 * per-provider settings for where to send it and with which key.
 */
namespace Lorvivio.AIG.Core.Models;

/// <summary>
/// A chat-completion request; unset optional settings stay null
/// </summary>
public class AiRequest
{
    /// <summary>
    /// Model name, optionally prefixed with the provider, as in "openai/gpt-4o".
    /// </summary>
    public string Model { get; set; } = string.Empty;
    public List<Message> Messages { get; set; } = new();
    public double? Temperature { get; set; }
    public int? MaxTokens { get; set; }
    public double? TopP { get; set; }
    public int? TopK { get; set; }
    public double? FrequencyPenalty { get; set; }
    public double? PresencePenalty { get; set; }
    public List<string>? Stop { get; set; }
    public bool Stream { get; set; }
}

/// <summary>
/// One chat message, also used for a streamed delta
/// </summary>
public class Message
{
    public string Role { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Name { get; set; }
}

/// <summary>
/// Where and how a provider is called
/// </summary>
public class ProviderConfig
{
    /// <summary>
    /// Replaces the provider's default endpoint when set.
    /// </summary>
    public string? ApiEndpoint { get; set; }
    public string ApiKey { get; set; } = string.Empty;
}
