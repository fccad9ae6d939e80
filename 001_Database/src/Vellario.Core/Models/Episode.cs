/*
 * Episode of a series; SeriesId is a long series row id, unlike the string id that
 * GetEpisodesAsync takes.
 */
namespace Vellario.Core.Models;

public sealed class Episode
{
    public long SeriesId { get; set; }
    public string ExternalId { get; set; } = "";
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }
    public string Title { get; set; } = "";
    public string? Plot { get; set; }
    public string? StreamUrl { get; set; }
    public string? Extension { get; set; }
}
