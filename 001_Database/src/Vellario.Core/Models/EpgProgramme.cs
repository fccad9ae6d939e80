/*
 * One guide programme. EpgChannelId is an epg_channels row id, while ChannelExternalId is text;
 * the schema keeps start and end times in TEXT columns as ISO 8601.
 */
namespace Vellario.Core.Models;

public sealed class EpgProgramme
{
    public long Id { get; set; }
    public long EpgChannelId { get; set; }
    public string ChannelExternalId { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Title { get; set; } = "";
    public string? Subtitle { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? IconUrl { get; set; }
}
