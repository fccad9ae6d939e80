/*
 * Contract for one backend kind, picked by Type. It checks a Provider's settings, fetches its
 * categories, channels, movies, series and a series' episodes, and resolves a stream for a content
 * type and id. Every call takes the Provider and an optional cancellation token.
 */
using Vellario.Core.Enums;
using Vellario.Core.Models;

namespace Vellario.Core.Interfaces;

public interface IProviderClient
{
    ProviderType Type { get; }
    Task<ProviderValidationResult> ValidateAsync(Provider provider, CancellationToken ct = default);
    Task<IReadOnlyList<Category>> GetLiveCategoriesAsync(Provider provider, CancellationToken ct = default);
    Task<IReadOnlyList<Channel>> GetChannelsAsync(Provider provider, CancellationToken ct = default);
    Task<IReadOnlyList<Movie>> GetMoviesAsync(Provider provider, CancellationToken ct = default);
    Task<IReadOnlyList<Series>> GetSeriesAsync(Provider provider, CancellationToken ct = default);
    Task<IReadOnlyList<Episode>> GetEpisodesAsync(Provider provider, string seriesId, CancellationToken ct = default);
    Task<StreamInfo> ResolveStreamAsync(Provider provider, ContentType type, string id, CancellationToken ct = default);
}
