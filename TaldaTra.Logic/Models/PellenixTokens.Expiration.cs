using System.IdentityModel.Tokens.Jwt;

namespace TaldaTra.Logic.Models;

public partial class PellenixTokens
{
    /// <summary>
    /// The access token's expiry (its exp claim) in UTC; no token, or one that cannot be read,
    /// counts as already expired.
    /// </summary>
    public DateTime GetExpirationTime()
    {
        if (string.IsNullOrWhiteSpace(AccessToken))
            return DateTime.MinValue;

        try
        {
            return new JwtSecurityTokenHandler().ReadJwtToken(AccessToken).ValidTo;
        }
        catch (ArgumentException)
        {
            return DateTime.MinValue;
        }
    }
}
