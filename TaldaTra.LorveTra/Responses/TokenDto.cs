/*
 * Token response; ToString shows only ExpiresIn, so the tokens stay out of any text it produces.
 */
namespace TaldaTra.LorveTra.Responses;

public class TokenDto
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public long? ExpiresIn { get; set; }

    public override string ToString() => $"ExpiresIn: {ExpiresIn}";
}
