/*
 * Favorite joined with display data. The favorites table holds only provider, content type,
 * content id and creation time, so title, image, stream and subtitle have no column there.
 */
using Vellario.Core.Enums;

namespace Vellario.Core.Models;

public sealed class FavoriteItem
{
    public long FavoriteId { get; set; }
    public long ProviderId { get; set; }
    public ContentType ContentType { get; set; }
    public string ContentId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? ImageUrl { get; set; }
    public string? StreamUrl { get; set; }
    public string? Subtitle { get; set; }
    /// <summary>Row id of the channel, movie or series.</summary>
    public long? LocalId { get; set; }
}
