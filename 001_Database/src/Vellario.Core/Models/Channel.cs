/*
 * Live channel of a provider. CategoryId and EpgChannelId are plain text columns with no foreign
 * key, while channel_epg_mapping links a channel row to one epg_channels row.
 */
namespace Vellario.Core.Models;

public sealed class Channel
{
    public long Id { get; set; }
    public long ProviderId { get; set; }
    public string ExternalId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? CategoryId { get; set; }
    public int? ChannelNumber { get; set; }
    public string? LogoUrl { get; set; }
    public string? StreamUrl { get; set; }
    public string? EpgChannelId { get; set; }
    public bool HasCatchUp { get; set; }
}
