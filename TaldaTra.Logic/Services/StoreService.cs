/*
 * Keeps the selected store and location in memory and loads store and location lists through the
 * LorveTra client. FetchStores turns a profile's entity ids into store details and caches them for
 * GetStores. FetchLocations needs CurrentStore to be set first, normally through SetCurrentStore,
 * which also publishes an InstanceSelected event carrying the store's URL-safe identifier.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models;
using Prism.Events;
using TaldaTra.Shared.EventArgs;

namespace TaldaTra.Logic.Services;

public class StoreService : IStoreService
{
    private readonly ILogger _logger;

    private readonly ILorveTraClient _lorveTraClient;
    
    private readonly IEventAggregator _eventAggregator;

    public StoreService(
        ILogger<UserService> logger,
        ILorveTraClient lorveTraClient,
        IEventAggregator eventAggregator)
    {
        _logger = logger;
        _lorveTraClient = lorveTraClient;
        _eventAggregator = eventAggregator;
    }

    public PellenixStore CurrentStore { get; set;}
    public PellenixLocation CurrentLocation { get; set;}

    public List<PellenixStore> Stores { get;set; }

    public PellenixStore GetCurrentStore()
    {
        return CurrentStore;
    }

    /// <summary>
    /// A null store clears the selection without logging or publishing, so subscribers hear only of
    /// real selections.
    /// </summary>
    public async void SetCurrentStore(PellenixStore store)
    {
        CurrentStore = store;
        if (CurrentStore != null)
        {
            _logger.LogInformation("Setting current store to " + CurrentStore.Name);
            _eventAggregator.GetEvent<InstanceSelected>().Publish(CurrentStore.GetUrlSafeIdentifier());
        }
    }

    public PellenixLocation GetCurrentLocation()
    {
        return CurrentLocation;
    }

    public void SetCurrentLocation(PellenixLocation location)
    {
        CurrentLocation = location;
    }

    public List<PellenixLocation> GetLocations()
    {
        return new List<PellenixLocation>();
    }

    public async Task<List<PellenixStore>> FetchStores(PellenixProfile profile)
    {
        if (profile == null || profile.Entities == null)
        {
            return new List<PellenixStore>();
        }

        // Builds the ids in the profile's entity order and passes duplicates through unchanged.
        List<string> entityIds = new List<string>{};
        foreach(PellenixEntity entity in profile.Entities) {
            entityIds.Add(entity.EntityId);
        }

        var result = await _lorveTraClient.GetEntityDetails(profile.OrganizationId, entityIds);

        // On failure the cached Stores list is left as it was and an empty list is returned.
        if (result.IsOk)
        {
            Stores = result.Value;
            return result.Value;
        }

        return new List<PellenixStore>();
    }

    public List<PellenixStore> GetStores(){
        return Stores;
    }

    public async Task<List<PellenixLocation>> FetchLocations()
    {
        if (CurrentStore == null)
        {
            return new List<PellenixLocation>();
        }
        var result = await _lorveTraClient.GetAllLocations(CurrentStore);

        if (result.IsOk)
        {
            return result.Value;
        }

        // Unlike the no-store case above, a failed request returns null, so callers must check for
        // null as well as for an empty list.
        return null;
    }
}
