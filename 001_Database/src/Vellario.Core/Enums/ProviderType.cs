namespace Vellario.Core.Enums;

public enum ProviderType
{
    M3u = 0,
    M3U = M3u,
    Xtream = 1
}
