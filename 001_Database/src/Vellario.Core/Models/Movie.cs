/*
 * Movie entry of a provider. Year and Rating are nullable, matching the INTEGER and REAL movie
 * columns, and Extension is stored beside StreamUrl in the movies table.
 */
namespace Vellario.Core.Models;

public sealed class Movie
{
    public long Id { get; set; }
    public long ProviderId { get; set; }
    public string ExternalId { get; set; } = "";
    public string? CategoryId { get; set; }
    public string Title { get; set; } = "";
    public string? Plot { get; set; }
    public string? PosterUrl { get; set; }
    public string? Genre { get; set; }
    public int? Year { get; set; }
    public double? Rating { get; set; }
    public string? StreamUrl { get; set; }
    public string? Extension { get; set; }
}
