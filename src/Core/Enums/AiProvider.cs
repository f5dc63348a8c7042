/*
 * The built-in providers that ProviderFactory can hand out by enum value.
 */
namespace Lorvivio.AIG.Core.Enums;

/// <summary>
/// Built-in AI providers
/// </summary>
public enum AiProvider
{
    OpenAI,
    Anthropic,
    Google
}
