/*
 * Lists the two kinds of provider a catalog can come from.
 */
namespace Vellario.Core.Enums;

public enum ProviderType
{
    M3u = 0,
    Xtream = 1
}
