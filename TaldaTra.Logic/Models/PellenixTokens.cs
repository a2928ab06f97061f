/*
 * Access and refresh token pair, replaced together by UpdateTokens. IsExpired compares the current
 * UTC time with GetExpirationTime and treats the exact expiry instant as already expired.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace TaldaTra.Logic.Models;

public partial class PellenixTokens
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }

    public PellenixTokens(string accessToken, string refreshToken)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
    }

    // parameter-less constructor needed for deserialization
    public PellenixTokens()
    {
    }

    /// <summary>
    /// Example: with an expiry of 12:00:00 UTC, IsExpired is false at 11:59:59 and true from
    /// 12:00:00 on.
    /// </summary>
    public bool IsExpired()
    {
        DateTime currentTime = DateTime.UtcNow;
        DateTime expirationTime = GetExpirationTime();
        return currentTime >= expirationTime;
    }

    public void UpdateTokens(string accessToken, string refreshToken)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
    }

    public override string ToString()
    {
        return "AccessToken: " + AccessToken + ", RefreshToken: " + RefreshToken;
    }
}
