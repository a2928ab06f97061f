using System.Text.Json;

namespace TaldaTra.LorveTra.Requests;

[Serializable]
public class LoginRequestDto
{
    public string username { get; init; }
    public string password { get; init; }

    public static LoginRequestDto Create(string username, string password)
    {
        LoginRequestDto result = new LoginRequestDto()
        {
            password = password,
            username = username,
        };

        return result;
    }

    /// <summary>
    /// Used to produce a human readable string for the request without the password.
    /// </summary>
    public override string ToString()
    {
        return
        JsonSerializer.Serialize(new LoginRequestDto()
        {
            username = username,
            password = "*****",
        });
    }
}
