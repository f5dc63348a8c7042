/*
 * The contract every provider meets: its name, its default endpoint, and a chat completion sent as
 * one reply or as a stream of partial replies.
 */
using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Core.Interfaces;

/// <summary>
/// An AI provider that sends chat-completion requests
/// </summary>
public interface IAiProvider
{
    string ProviderName { get; }

    string GetDefaultEndpoint();

    Task<AiResponse> SendCompletionAsync(AiRequest request, ProviderConfig config,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<AiResponse> SendCompletionStreamAsync(AiRequest request, ProviderConfig config,
        CancellationToken cancellationToken = default);
}
