using System.Net.Http.Json;
using LorveTraServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Prism.Events;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models;
using TaldaTra.Logic.Services;
using TaldaTra.Shared;
using Xunit;

namespace TaldaTra.Tests;

/// <summary>
/// The stand-in server on a free loopback port, with the agent's addresses pointed at it.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string Email = "ana@shop.example";
    public const string Password = "correct-horse";

    private WebApplication? _app;

    public string Url { get; private set; } = "";
    /// <summary>
    /// Resolved from the running server's container on each read; before InitializeAsync has run,
    /// _app is null and this throws.
    /// </summary>
    public StandInState State => _app!.Services.GetRequiredService<StandInState>();
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, so the real address is only known once the server
        // has bound.
        _app = StandInServer.Build(new[] { "--urls", "http://127.0.0.1:0" }, Path.Combine(AppContext.BaseDirectory, "seed.json"));
        await _app.StartAsync();
        // The first bound address, with the actual port, becomes the base for every URL below and
        // for the test endpoints.
        Url = _app.Urls.First();
        Environment.SetEnvironmentVariable(Constants.GatewayUrlVariable, Url + "/gateway");
        // The string is not interpolated, so {store} is written into the variable literally.
        Environment.SetEnvironmentVariable(Constants.HintsServiceUrlVariable, Url + "/stores/{store}/HintsService/v1.0/rest/");
        Environment.SetEnvironmentVariable(Constants.UpdatesUrlVariable, Url + "/updates");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>
    /// Posts an anonymous body of location, actionType and payload to the server's per-store queue
    /// endpoint.
    /// </summary>
    public Task Queue(string store, string location, string actionType, object payload) =>
        Http.PostAsJsonAsync($"{Url}/stores/{store}/test/queue", new { location, actionType, payload });

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, and the null-forgiving operator assumes a
    /// body was returned.
    /// </summary>
    public async Task<List<UploadRecord>> Uploads(string store) =>
        (await Http.GetFromJsonAsync<List<UploadRecord>>($"{Url}/stores/{store}/test/uploads"))!;
}

/// <summary>
/// Test classes marked with the "server" collection share one ServerFixture, which starts before
/// their first test and is disposed after their last.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>
/// The agent's services joined as the application joins them: one event aggregator, the client
/// that LorveTraClientFactory makes for the AuthService, and the services over them.
/// </summary>
public sealed class Agent
{
    public Agent()
    {
        // Property initializers run before this body, so LoggerFactory and Events are already set
        // here; the same Events instance is also handed to StoreService.
        var factory = new LorveTraClientFactory(LoggerFactory, Events);
        Auth = new AuthService(NullLogger<AuthService>.Instance, factory);
        // The client comes from the factory with Auth passed in, so AuthService must exist before
        // it.
        Client = factory.Create(Auth);
        Users = new UserService(NullLogger<UserService>.Instance, Client);
        Stores = new StoreService(NullLogger<UserService>.Instance, Client, Events);
        Storage = new StorageService(NullLogger<StorageService>.Instance);
    }

    public ILoggerFactory LoggerFactory { get; } = NullLoggerFactory.Instance;
    public EventAggregator Events { get; } = new();
    public AuthService Auth { get; }
    public ILorveTraClient Client { get; }
    public UserService Users { get; }
    public StoreService Stores { get; }
    public StorageService Storage { get; }

    /// <summary>
    /// Signs in, fetches the profile and stores, and selects a store and one of its locations.
    /// </summary>
    public async Task<(PellenixStore Store, PellenixLocation Location)> SignInAndSelect(string storeName = "Alpha Store", string locationName = "FrontCounter")
    {
        Assert.True((await Auth.Login(ServerFixture.Email, ServerFixture.Password, false)).IsOk);
        Assert.True(await Users.FetchProfile());
        // Single throws if no store, or more than one, has this name; the lookup at 105 does the
        // same for locations.
        var store = (await Stores.FetchStores(Users.GetProfile())).Single(s => s.Name == storeName);
        Stores.SetCurrentStore(store);
        var location = (await Stores.FetchLocations()).Single(l => l.Name == locationName);
        Stores.SetCurrentLocation(location);
        return (store, location);
    }
}
