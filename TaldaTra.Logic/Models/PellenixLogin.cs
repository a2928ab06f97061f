/*
 * Login response with user details and tokens. Timestamps arrive as Unix milliseconds, and each
 * has a companion property that converts it to a DateTimeOffset at offset zero. The companion
 * property returns null when the raw value is null.
 */
namespace TaldaTra.Logic.Models;

public class PellenixLogin
{
    public int? Id { get; set; }
    public int? GroupId { get; set; }
    public string? GroupName { get; set; }
    public string? UserName { get; set; }
    public string? EmployeeNumber { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool Active { get; set; }
    public long? LastLogin { get; set; }
    /// <summary>
    /// For example, a LastLogin of 1500 gives one and a half seconds after the Unix epoch, at
    /// offset zero.
    /// </summary>
    public DateTimeOffset? LastLoginDateTime =>
        LastLogin.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(LastLogin.Value) : null;
    public long? CreatedAt { get; set; }
    public DateTimeOffset? CreatedAtDateTime =>
        CreatedAt.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(CreatedAt.Value) : null;
    
    public PellenixLoginToken RefreshToken { get; set; }
    public PellenixLoginToken AccessToken { get; set; }
    
    public long? LicenseExpiration { get; set; }
    public DateTimeOffset? LicenseExpirationDateTime =>
        LicenseExpiration.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(LicenseExpiration.Value) : null;

    public string? TracePellenixUserLicense { get; set; }
}

/// <summary>
/// Token text with its expiry, also stored as Unix milliseconds and converted the same way.
/// </summary>
public class PellenixLoginToken
{
    public string? Token { get; set; }
    public long? ExpirationDate { get; set; }
    public DateTimeOffset? ExpirationDateTime =>
        ExpirationDate.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(ExpirationDate.Value) : null;
}
