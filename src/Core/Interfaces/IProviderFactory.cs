/*
 * The contract for looking providers up by name or enum value and for splitting "provider/model".
 */
using Lorvivio.AIG.Core.Enums;

namespace Lorvivio.AIG.Core.Interfaces;

/// <summary>
/// Hands out AI provider instances
/// </summary>
public interface IProviderFactory
{
    IAiProvider GetProvider(AiProvider provider);

    IAiProvider GetProvider(string providerName);

    (string provider, string model) ParseProviderModel(string combined);
}
