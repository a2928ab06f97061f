/*
 * Holds the signed-in user's profile and answers name and email from it. FetchProfile replaces
 * that profile with one from the LorveTra client.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models;
using System.Threading.Tasks;

namespace TaldaTra.Logic.Services;

public class UserService : IUserService
{
    private readonly ILogger<UserService> _logger;

    private ILorveTraClient _lorveTraClient;

    public UserService(
        ILogger<UserService> logger,
        ILorveTraClient lorveTraClient)
    {
        _logger = logger;
        _lorveTraClient = lorveTraClient;

        // Seeded with an empty profile and a one-store list so the getters work before any fetch
        // succeeds. Until then GetFullName returns just " " when the name parts are null.
        profile = new PellenixProfile();
        stores = new List<PellenixStore>
                        {
                            new PellenixStore()
                        };
    }

    public PellenixProfile profile { get; set;}
    public List<PellenixStore> stores { get; set;}

    public string GetFullName() {
        return profile.FirstName + " " + profile.LastName;
    }

    public string GetEmail() {
        return profile.Email;
    }

    public async Task<bool> FetchProfile()
    {
        var profileResult = await _lorveTraClient.GetProfile();
        // A failed fetch keeps the previous profile, logs the problem and returns false.
        if (profileResult.IsOk)
        {
            profile = profileResult.Value;
            return true;
        }
        else
        {
            _logger.LogInformation("Problem getting profile");
            return false;
        }
    }
    public PellenixProfile GetProfile() {
        return profile;
    }

}
