/*
 * The library's short example: sends one chat message to a provider and prints the reply text,
 * then its stop reason and token usage. With --stream it prints each piece as it arrives.
 * Usage: dotnet run --project examples/Chat -- <provider/model> "<message>" [--stream]
 * The endpoint and key come from the environment variables AIG_ENDPOINT and AIG_API_KEY.
 */
using Lorvivio.AIG.Core.Models;
using Lorvivio.AIG.Providers;
using Microsoft.Extensions.DependencyInjection;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Chat <provider/model> \"<message>\" [--stream]");
    return 1;
}

using var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
var factory = new ProviderFactory(services.GetRequiredService<IHttpClientFactory>());
var config = new ProviderConfig
{
    ApiEndpoint = Environment.GetEnvironmentVariable("AIG_ENDPOINT"),
    ApiKey = Environment.GetEnvironmentVariable("AIG_API_KEY") ?? string.Empty
};

try
{
    var (providerName, _) = factory.ParseProviderModel(args[0]);
    var provider = factory.GetProvider(providerName);
    var request = new AiRequest
    {
        Model = args[0],
        Messages = [new Message { Role = "user", Content = args[1] }],
        Stream = args.Contains("--stream")
    };

    var replies = request.Stream
        ? provider.SendCompletionStreamAsync(request, config)
        : ToAsyncEnumerable(provider.SendCompletionAsync(request, config));

    string? stopReason = null;
    Usage? usage = null;
    await foreach (var reply in replies)
    {
        if (reply.Error != null)
        {
            Console.Error.WriteLine(reply.Error);
            return 1;
        }

        // Chat-style replies carry choices, content-style replies carry content items.
        foreach (var choice in reply.Choices)
        {
            Console.Write((choice.Message ?? choice.Delta)?.Content);
            stopReason = choice.FinishReason ?? stopReason;
        }

        foreach (var item in reply.Content)
            Console.Write(item.Text);

        stopReason = reply.StopReason ?? stopReason;
        usage = reply.Usage ?? usage;
    }

    Console.WriteLine();
    if (stopReason != null)
        Console.WriteLine($"stop reason: {stopReason}");
    if (usage != null)
        Console.WriteLine($"usage: prompt {usage.PromptTokens}, completion {usage.CompletionTokens}, total {usage.TotalTokens}");
    return 0;
}
catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// Lets the one-reply call go through the same printing loop as a stream.
static async IAsyncEnumerable<AiResponse> ToAsyncEnumerable(Task<AiResponse> reply)
{
    yield return await reply;
}
