/*
 * Loads the user profile asynchronously and exposes it, along with the full name and email.
 */
using TaldaTra.Logic.Models;

namespace TaldaTra.Logic.Interfaces;

public interface IUserService
{
    Task<bool> FetchProfile();
    PellenixProfile? GetProfile();
    string GetFullName();
    string GetEmail();
}
