/*
 * Turns an AiProvider value into the name the provider factory is keyed by, and splits a combined
 * "provider/model" string at its first slash.
 */
using Lorvivio.AIG.Core.Enums;

namespace Lorvivio.AIG.Core.Extensions;

/// <summary>
/// Extensions for provider names and provider-qualified model names
/// </summary>
public static class ProviderExtensions
{
    /// <summary>
    /// Gives the lower-case provider name, such as "openai" for AiProvider.OpenAI.
    /// </summary>
    public static string ToProviderString(this AiProvider provider) => provider.ToString().ToLowerInvariant();

    /// <summary>
    /// Splits at the first slash, so "together/meta-llama/Llama-3" gives ("together",
    /// "meta-llama/Llama-3"). Text with no slash, or with nothing on one side of it, throws.
    /// </summary>
    public static (string provider, string model) ParseProviderModel(this string combined)
    {
        var slashIndex = combined?.IndexOf('/') ?? -1;
        if (slashIndex <= 0 || slashIndex == combined!.Length - 1)
            throw new ArgumentException($"Expected the form 'provider/model', got '{combined}'", nameof(combined));

        return (combined[..slashIndex], combined[(slashIndex + 1)..]);
    }
}
