/*
 * Connection settings for one backend, typed by ProviderType: base URL, login, device identifiers
 * and playlist URL. The schema keeps Password in password_enc and has a created_utc column with no
 * property here.
 */
using Vellario.Core.Enums;

namespace Vellario.Core.Models;

public sealed class Provider
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public ProviderType Type { get; set; }
    public string BaseUrl { get; set; } = "";
    public string? Username { get; set; }
    /// <summary>Stored protected (see DpapiCredentialProtector).</summary>
    public string? Password { get; set; }
    public string? MacAddress { get; set; }
    public string? SerialNumber { get; set; }
    public string? DeviceId { get; set; }
    public string? PlaylistUrl { get; set; }
    public bool Enabled { get; set; }
    public DateTime? LastSyncUtc { get; set; }
}
