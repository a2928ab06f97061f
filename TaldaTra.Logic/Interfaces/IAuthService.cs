/*
 * Holds the current token pair and reports whether the user is authenticated. Login takes either
 * explicit credentials with a remember flag or no arguments, and returns tokens or an
 * ErrorResponse. Stored credentials can be saved, read and deleted.
 */
using TaldaTra.Logic.Models;
using TaldaTra.Shared;

namespace TaldaTra.Logic.Interfaces;

public interface IAuthService
{
    PellenixTokens? Tokens { get; set; }
    bool IsAuthenticated { get; }
    
    void SetTokens(PellenixTokens tokens);
    void ClearTokens();
    
    Task<Result<PellenixTokens, ErrorResponse>> Login(string username, string password, bool rememberMe);
    Task<Result<PellenixTokens, ErrorResponse>> Login();
    Task Logout();
    
    // Credentials management using Windows Credential Store
    void SaveCredentials(string username, string password);
    (string? username, string? password) GetCredentials();
    void DeleteCredentials();
}
