/*
 * Maps provider names and enum values to provider instances that are built once in the constructor
 * from the injected HTTP client factory and shared by every lookup. The enum overload converts its
 * value to a name and then goes through the string lookup, so both paths share the same validation
 * and errors.
 */
using Lorvivio.AIG.Core.Extensions;
using Lorvivio.AIG.Core.Interfaces;
using Lorvivio.AIG.Providers.Anthropic;
using Lorvivio.AIG.Providers.Google;
using Lorvivio.AIG.Providers.OpenAI;

namespace Lorvivio.AIG.Providers;

/// <summary>
/// Factory for creating AI provider instances
/// </summary>
public class ProviderFactory : IProviderFactory
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Keyed case-insensitively, so "OpenAI" and "openai" find the same entry, and each lookup
    /// returns the instance stored here rather than a new one.
    /// </summary>
    private readonly Dictionary<string, IAiProvider> _providers;

    public ProviderFactory(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        
        // Initialize built-in providers
        _providers = new Dictionary<string, IAiProvider>(StringComparer.OrdinalIgnoreCase)
        {
            ["openai"] = new OpenAiProvider(_httpClientFactory),
            ["anthropic"] = new AnthropicProvider(_httpClientFactory),
            ["google"] = new GoogleProvider(_httpClientFactory)
        };
    }

    public IAiProvider GetProvider(Core.Enums.AiProvider provider)
    {
        var providerName = provider.ToProviderString();
        
        return GetProvider(providerName);
    }

    public IAiProvider GetProvider(string providerName)
    {
        if (string.IsNullOrWhiteSpace(providerName))
            throw new ArgumentException("Provider name cannot be null or empty", nameof(providerName));

        if (_providers.TryGetValue(providerName, out var provider))
            return provider;

        // Unknown names fail and the message names the registered keys, so asking for "mistral"
        // throws and names the three providers in the dictionary.
        throw new NotSupportedException($"Provider '{providerName}' is not supported. Supported providers: {string.Join(", ", _providers.Keys)}");
    }

    public (string provider, string model) ParseProviderModel(string combined)
    {
        return combined.ParseProviderModel();
    }
}
