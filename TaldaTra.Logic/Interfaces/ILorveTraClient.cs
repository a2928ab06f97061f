/*
 * Remote API client that works per store and location. It lists locations, reads the next
 * device-queue action, creates or updates locations, reads config by code, uploads images, and
 * handles login, profile, entity details and token refresh. Most calls report failure as a string,
 * while Login and RefreshToken report it as an ErrorResponse.
 */
using TaldaTra.Logic.Models;
using TaldaTra.Shared;

namespace TaldaTra.Logic.Interfaces;

public interface ILorveTraClient
{
    /// <summary>
    /// Read-write counter of consecutive API failures, which any holder of the client can change.
    /// </summary>
    int ConsecutiveApiErrors { get; set; }
    Task<Result<List<PellenixLocation>, string>> GetAllLocations(PellenixStore store);
    /// <summary>
    /// Requires both the store and one of its locations.
    /// </summary>
    Task<Result<DeviceQueue, string>> GetNextActionFromTheDeviceQueue(
        PellenixStore store,
        PellenixLocation location);
    Task<Result<string, string>> CreateANewLocation(string locationName, string appVersion);
    Task<Result<string, string>> UpdateLocation(PellenixStore store, PellenixLocation location);
    Task<Result<PellenixConfig, string>> GetConfig(string code);
    Task<Result<PellenixImage, string>> UploadImage(
        PellenixStore store,
        PellenixLocation location,
        string imagePath,
        string restaurantId,
        string fileDescription,
        string uploadType,
        string typeId,
        string detailName);
    Task<bool> HealthCheck();
    Task<Result<PellenixTokens, ErrorResponse>> Login(string username, string password);
    Task<Result<PellenixProfile, string>> GetProfile();
    Task<Result<List<PellenixStore>, string>> GetEntityDetails(string organizationId, List<string> entityIds);
    Task<Result<PellenixTokens, ErrorResponse>> RefreshToken(string accessToken, string refreshToken);
}
