namespace TaldaTra.LorveTra.Responses;

public class LoginResponseDto
{
    public string Status { get; set; }
    public TokenDto Tokens { get; set; }

    public override string ToString() => $"Status: {Status}, Tokens: {Tokens}";
}

/// <summary>
/// Response of token refresh request
/// </summary>
public class TokenRefreshResponseDto
{
    public TokenDto Tokens { get; set; }
}
