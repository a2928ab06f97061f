/*
 * Keeps a current store and location with getters and setters. Fetch methods load lists
 * asynchronously and Get methods return lists synchronously; FetchStores accepts a null profile.
 */
using TaldaTra.Logic.Models;

namespace TaldaTra.Logic.Interfaces;

public interface IStoreService
{
    PellenixStore? GetCurrentStore();
    public void SetCurrentStore(PellenixStore store);
    PellenixLocation? GetCurrentLocation();
    void SetCurrentLocation(PellenixLocation location);
    Task<List<PellenixStore>> FetchStores(PellenixProfile? profile);
    List<PellenixStore> GetStores();
    List<PellenixLocation> GetLocations();
    Task<List<PellenixLocation>> FetchLocations();
}
