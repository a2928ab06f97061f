/*
 * Signs a user in against the LorveTra client, keeps the resulting PellenixTokens, and keeps them
 * fresh with a background loop. Either Login overload calls the client, stores the tokens through
 * SetTokens, then starts the refresh loop. The password overload can save the credentials under a
 * fixed target in the credential store, and the parameterless overload reads them back from there.
 * The loop and Logout share the active flag and a generation counter: Logout bumps the counter so
 * an older loop stops and discards any tokens it fetches afterwards.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using CredentialManagement;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models;
using TaldaTra.Shared;

namespace TaldaTra.Logic.Services
{
    public class AuthService : IAuthService
    {
        private readonly ILogger<AuthService> _logger;

        private readonly ILorveTraClientFactory _lorveTraClientFactory;
        /// <summary>
        /// Built by the factory with this service passed in, so it exists from construction onward.
        /// </summary>
        private readonly ILorveTraClient _lorveTraClient;

        /// <summary>
        /// Guard so a second Login while a loop runs does not start a parallel loop.
        /// </summary>
        private bool _isTokenRefreshLoopActive;
        /// <summary>
        /// Captured by each loop at start; any change (only Logout increments it) tells that loop
        /// to stop.
        /// </summary>
        private int _tokenRefreshLoopGeneration;

        public AuthService(ILogger<AuthService> logger, ILorveTraClientFactory lorveTraClientFactory)
        {
            _logger = logger;
            _lorveTraClientFactory = lorveTraClientFactory;
            _lorveTraClient = _lorveTraClientFactory.Create(this);

            _isTokenRefreshLoopActive = false;

            // Tokens starts as an empty instance rather than null, so the refresh loop and callers
            // can read it before any login.
            Tokens = new PellenixTokens();
        }

        public PellenixTokens Tokens { get; set; }

        public bool IsAuthenticated => Tokens != null && !Tokens.IsExpired();

        #region Tokens

        public void SetTokens(PellenixTokens tokens)
        {
            Tokens = tokens;
        }

        public void ClearTokens()
        {
            Tokens = new PellenixTokens();
        }

        #endregion Tokens

        #region Login

        public async Task<Result<PellenixTokens, ErrorResponse>> Login(string username, string password, bool rememberMe)
        {
            try
            {
                if (username == null || password == null)
                {
                    return Result.Failed<PellenixTokens, ErrorResponse>(new ErrorResponse("NULL_USERNAME_OR_PASSWORD"));
                }
                else
                {
                    var result = await _lorveTraClient.Login(username, password);

                    if (!result.IsOk)
                    {
                        // Tokens are left untouched and no loop is started when the server rejects
                        // the login.
                        return Result.Failed<PellenixTokens, ErrorResponse>(result.Error!);
                    }

                    SetTokens(result.Value!);

                    if (rememberMe)
                        SaveCredentials(username, password);

                    StartTokenRefreshLoop();

                    return Result.Ok<PellenixTokens, ErrorResponse>(Tokens);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
                ClearTokens();
                return Result.Failed<PellenixTokens, ErrorResponse>(new ErrorResponse(ex.Message));
            }
        }

        public async Task<Result<PellenixTokens, ErrorResponse>> Login()
        {
            try
            {
                // Both parts are null when nothing is stored under the target, which falls into
                // the failure below.
                var (username, password) = GetCredentials();

                if (username is null || password is null)
                {
                    return Result.Failed<PellenixTokens, ErrorResponse>(new ErrorResponse("NULL_USERNAME_OR_PASSWORD"));
                }
                else
                {
                    var result = await _lorveTraClient.Login(username, password);

                    if (!result.IsOk)
                    {
                        // Stored credentials the server rejects are removed, so later automatic
                        // logins stop retrying them.
                        DeleteCredentials();
                        return Result.Failed<PellenixTokens, ErrorResponse>(result.Error!);
                    }

                    SetTokens(result.Value!);

                    StartTokenRefreshLoop();

                    return Result.Ok<PellenixTokens, ErrorResponse>(Tokens);
                }
            }
            catch (Exception ex)
            {
                // Unlike the other overload, this path neither logs nor clears tokens on an
                // exception.
                return Result.Failed<PellenixTokens, ErrorResponse>(new ErrorResponse(ex.Message));
            }
        }

        #endregion Login

        #region Logout

        public async Task Logout()
        {
            // A new generation ends the running refresh loop, so a later login starts its own.
            _isTokenRefreshLoopActive = false;
            _tokenRefreshLoopGeneration++;
            // Runs after the flag and generation change, so a loop woken later sees it must stop
            // before touching the cleared tokens.
            ClearTokens();
            DeleteCredentials();
        }

        #endregion Logout

        #region Credentials Methods

        public void SaveCredentials(string username, string password)
        {
            using (var cred = new Credential())
            {
                cred.Username = username;
                cred.Password = password;
                // Must match the target name read in GetCredentials and DeleteCredentials, or
                // saved entries are not found again.
                cred.Target = "Pellenix Hardware Agent";
                cred.Type = CredentialType.Generic;
                cred.PersistanceType = PersistanceType.LocalComputer;

                // Only the target and user name are logged, never the password.
                _logger.LogInformation("Saving credentials:");
                _logger.LogInformation("TargetName: " + cred.Target);
                _logger.LogInformation("UserName: " + cred.Username);

                if (!cred.Save())
                {
                    _logger.LogError("Failed to save credentials.");
                    throw new Exception("Failed to save credentials.");
                }
            }
        }

        public (string? username, string? password) GetCredentials()
        {
            const string targetName = "Pellenix Hardware Agent";

            using (var cred = new Credential() { Target = targetName })
            {
                if (!cred.Load())
                {
                    _logger.LogError("Failed to load credentials.");
                    return (null, null);
                }

                _logger.LogInformation("Loaded credentials for user: " + cred.Username);

                return (cred.Username, cred.Password);
            }
        }

        public void DeleteCredentials()
        {
            const string targetName = "Pellenix Hardware Agent";

            using (var cred = new Credential() { Target = targetName })
            {
                // A failed delete is logged but not thrown, so Logout and the failed automatic
                // login carry on.
                if (!cred.Delete())
                {
                    _logger.LogError("Failed to delete credentials.");
                }
            }
        }

        #endregion Credentials Methods

        #region Refresh Token Methods

        /// <summary>
        /// Called without awaiting: the caller resumes at the first await here while the loop keeps
        /// running on the thread pool until stopped.
        /// </summary>
        private async void StartTokenRefreshLoop()
        {
            if (_isTokenRefreshLoopActive)
            {
                // If the loop is already running, do nothing and return.
                return;
            }

            _isTokenRefreshLoopActive = true; // Set the flag to true to indicate the loop is about to start.
            // Taken before the loop starts; a Logout between now and any later check makes the two
            // values differ.
            var generation = _tokenRefreshLoopGeneration;

            try
            {
                await Task.Run(async () =>
                {
                    while (_isTokenRefreshLoopActive && generation == _tokenRefreshLoopGeneration)
                    {
                        var refreshStartIn = TimeSpan.FromMinutes(30); // Refresh the token 30 minutes before expiration
                        // Example: a token expiring in 90 minutes gives 90 here, more than 30, so
                        // the loop waits 60 minutes, rechecks with 30 left, and refreshes.
                        var timeUntilExpiration = Tokens.GetExpirationTime() - DateTime.UtcNow;

                        if (timeUntilExpiration <= refreshStartIn)
                        {
                            _logger.LogInformation($"Token is close to expiration or has expired. Attempting to refresh.");
                            var refreshResult = await _lorveTraClient.RefreshToken(Tokens.AccessToken, Tokens.RefreshToken);
                            // Checked after the network call because Logout may have run while it
                            // was in flight.
                            if (generation != _tokenRefreshLoopGeneration)
                            {
                                break; // Logged out while refreshing: the new tokens are not kept
                            }

                            if (refreshResult.IsOk)
                            {
                                Tokens = refreshResult.Value!; // Update the Tokens with the new tokens
                                _logger.LogInformation("Token refreshed successfully.");
                                continue; // Immediately check again if the new token is valid, handles extreme edge cases
                            }
                            else
                            {
                                _logger.LogError("Failed to refresh token.");
                                // Clearing the flag lets the next Login start a fresh loop.
                                _isTokenRefreshLoopActive = false;
                                break; // Exit the loop if the token cannot be refreshed
                            }
                        }
                        else
                        {
                            var delay = timeUntilExpiration - refreshStartIn;
                            _logger.LogInformation($"Token valid. Refreshing in {delay.TotalMinutes} minutes.");
                            // Logout does not cancel this wait; the loop sees the changed
                            // generation only when the delay ends.
                            await Task.Delay(delay);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Token refresh failed.");
                // A newer loop may already own the flag after a logout and login, so only the
                // current generation clears it.
                if (generation == _tokenRefreshLoopGeneration)
                    _isTokenRefreshLoopActive = false;
            }
        }

        #endregion Refresh Token Methods
    }
}
