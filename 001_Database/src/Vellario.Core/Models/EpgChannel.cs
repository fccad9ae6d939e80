/*
 * Guide channel as named by an EPG source, keyed by external id.
 */
namespace Vellario.Core.Models;

public sealed class EpgChannel
{
    public string ExternalId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? IconUrl { get; set; }
}
