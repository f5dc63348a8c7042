/*
 * What a provider gives back: a reply, a streamed piece of one, or an error. Chat-style replies
 * fill Choices, content-style replies fill Content.
 */
namespace Lorvivio.AIG.Core.Models;

/// <summary>
/// A provider's reply; Error is set when the request failed
/// </summary>
public class AiResponse
{
    public string Id { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public long? Created { get; set; }
    public List<Choice> Choices { get; set; } = new();
    public List<ContentItem> Content { get; set; } = new();
    public string? StopReason { get; set; }
    public Usage? Usage { get; set; }
    public string? RawResponse { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// One chat choice: a whole message, or a delta when streamed
/// </summary>
public class Choice
{
    public int Index { get; set; }
    public Message? Message { get; set; }
    public Message? Delta { get; set; }
    public string? FinishReason { get; set; }
}

/// <summary>
/// One typed piece of reply content
/// </summary>
public class ContentItem
{
    public string Type { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Token counts; each is null when the reply does not give it
/// </summary>
public class Usage
{
    public int? PromptTokens { get; set; }
    public int? CompletionTokens { get; set; }
    public int? TotalTokens { get; set; }
}
