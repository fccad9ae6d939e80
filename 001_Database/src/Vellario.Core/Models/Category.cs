/*
 * Provider category; the schema keeps it unique per provider, external id and content type.
 */
using Vellario.Core.Enums;

namespace Vellario.Core.Models;

public sealed class Category
{
    public long ProviderId { get; set; }
    public string ExternalId { get; set; } = "";
    public string Name { get; set; } = "";
    public ContentType ContentType { get; set; }
}
