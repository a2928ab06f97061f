// Stand-in for the gateway, the HintsService and the updates host: the routes the agent calls,
// answered from the in-memory state of StandInState.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LorveTraServer;

public static class StandInServer
{
    public static WebApplication Build(string[] args, string seedPath)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var state = StandInState.Load(seedPath);
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        var updatesDirectory = Path.GetDirectoryName(seedPath)!;

        var gateway = app.MapGroup("/gateway");
        gateway.MapPost("/auth-v2/login", async (HttpRequest request) =>
        {
            var credentials = await ReadLogin(request);
            var user = credentials is null ? null : state.FindUser(credentials.Value.Username, credentials.Value.Password);
            if (user is null)
                return Error(HttpStatusCode.Unauthorized, "RELAYED_PING_ERROR", "Email or password is incorrect.");

            return Results.Json(new { status = "OK", tokens = state.IssueTokens(user) });
        });
        gateway.MapPost("/auth-v2/tokens/refresh", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var tokens = state.Refresh(form["refreshToken"].ToString());
            return tokens is null
                ? Error(HttpStatusCode.Unauthorized, "INVALID_REFRESH_TOKEN", "The refresh token is not valid.")
                : Results.Json(tokens);
        });
        gateway.MapGet("/associate/v1/profile", (HttpRequest request) =>
            Authorized(request, user => Results.Json(state.Profile(user))));
        gateway.MapPost("/organization/v1/organizations/{organizationId}/entities/details", (HttpRequest request, string organizationId, EntityDetailsRequest body) =>
            Authorized(request, user => user.OrganizationId != organizationId
                ? Error(HttpStatusCode.Forbidden, "FORBIDDEN", "Not a member of this organization.")
                : Results.Json(state.EntityDetails(user, body.EntityIds ?? new List<string>()))));

        var hints = app.MapGroup("/stores/{store}/HintsService/v1.0/rest");
        hints.MapGet("/util/location/restaurant/1/get", (HttpRequest request, string store) =>
            ForStore(request, store, s => Ok(state.Locations(s))));
        hints.MapPut("/util/location/update", (HttpRequest request, string store, LocationRecord body) =>
            ForStore(request, store, s => state.UpdateLocation(s, body) is { } updated
                ? Ok(new[] { updated })
                : Error(HttpStatusCode.NotFound, "LOCATION_NOT_FOUND", $"No location {body.Id}.")));
        hints.MapPost("/util/location/create", (HttpRequest request, string store, LocationRecord body) =>
            ForStore(request, store, s => Ok(state.CreateLocation(s, body))));
        hints.MapGet("/hardware/activity/location/{name}", (HttpRequest request, string store, string name) =>
            ForStore(request, store, s => Ok(state.NextAction(s, name))));
        hints.MapPost("/file/restaurant/1/image/upload/general", async (HttpRequest request, string store) =>
        {
            if (Unauthorized(request) is { } denied) return denied;
            if (state.FindStore(store) is not { } s) return UnknownStore(store);
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file is null) return Error(HttpStatusCode.BadRequest, "FILE_MISSING", "No file was sent.");
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            var upload = state.AddUpload(s, file.FileName, content.ToArray(), form["fileDescription"], form["uploadType"], form["typeId"], form["detailName"]);
            return Ok(new[] { new { upload.FileDescription, upload.UploadType, upload.TypeId, upload.DetailName } });
        });
        hints.MapGet("/config/restaurant/1/config/decode/{code}", (HttpRequest request, string store, string code) =>
            ForStore(request, store, s => Ok(s.Configs.Where(c => c.Code == code).ToArray())));
        hints.MapGet("/config/restaurant/1/config/buildnumber", (HttpRequest request, string store) =>
            ForStore(request, store, _ => Ok(new { buildNumber = state.LatestVersion, buildNumberRefreshTime = DateTimeOffset.UtcNow.ToString("o") })));

        // Routes of the stand-in's own, for tests and for a person trying the agent.
        app.MapPost("/stores/{store}/test/queue", (string store, QueueRequest body) =>
            state.FindStore(store) is { } s ? Results.Json(state.Enqueue(s, body)) : UnknownStore(store));
        app.MapGet("/stores/{store}/test/uploads", (string store) =>
            state.FindStore(store) is { } s ? Results.Json(state.Uploads(s)) : UnknownStore(store));

        app.MapGet("/updates/latest_version.txt", () => Results.Text(state.LatestVersion));
        app.MapGet("/updates/PellenixDesktop.msix", () =>
            Results.File(Path.Combine(updatesDirectory, "PellenixDesktop.msix"), "application/octet-stream"));

        return app;

        IResult ForStore(HttpRequest request, string store, Func<StoreRecord, IResult> answer)
        {
            if (Unauthorized(request) is { } denied) return denied;
            return state.FindStore(store) is { } s ? answer(s) : UnknownStore(store);
        }

        IResult Authorized(HttpRequest request, Func<UserRecord, IResult> answer)
        {
            var user = state.UserForToken(request.Headers.Authorization.ToString());
            return user is null ? TokenError() : answer(user);
        }

        IResult? Unauthorized(HttpRequest request) =>
            state.UserForToken(request.Headers.Authorization.ToString()) is null ? TokenError() : null;
    }

    private static IResult Ok(object? data) => Results.Json(new { resultCode = "SUCCESS", resultReason = "OK", data });

    private static IResult TokenError() => Error(HttpStatusCode.Unauthorized, "UNAUTHORIZED", "A valid access token is required.");

    private static IResult UnknownStore(string store) => Error(HttpStatusCode.NotFound, "STORE_NOT_FOUND", $"No store {store}.");

    private static IResult Error(HttpStatusCode status, string type, string message) =>
        Results.Json(new Dictionary<string, string>
        {
            ["errorType"] = type,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("o"),
            ["errorResponse"] = message,
            ["service"] = "LorveTraServer",
            ["serviceVersion"] = "1.0"
        }, statusCode: (int)status);

    /// <summary>
    /// The login body is a JSON string holding base64 of {"username","password"}.
    /// </summary>
    private static async Task<(string Username, string Password)?> ReadLogin(HttpRequest request)
    {
        try
        {
            var encoded = await JsonSerializer.DeserializeAsync<string>(request.Body);
            using var login = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(encoded ?? string.Empty)));
            return (login.RootElement.GetProperty("username").GetString() ?? string.Empty,
                login.RootElement.GetProperty("password").GetString() ?? string.Empty);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}

public sealed record EntityDetailsRequest(List<string>? EntityIds);

public sealed record QueueRequest(string Location, string ActionType, JsonElement Payload);
