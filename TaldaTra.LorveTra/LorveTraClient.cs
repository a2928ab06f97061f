/*
 * Wraps the remote location, device-queue, configuration, image, login, profile and organization
 * endpoints behind async methods that turn both API errors and exceptions into failure values
 * rather than throwing. Each method builds a request address from the store's URL-safe identifier,
 * from the gateway URL or as a bare path, then hands the call to the single HttpClientService this
 * client creates for itself. Response DTOs are then turned into Pellenix models through
 * PellenixMapper. The service's hints base URL and header token are never passed in by callers;
 * they are pushed in through Prism events subscribed in the constructor, so they change whenever
 * those events fire. Most exceptions end in InternalExceptionHandler, which logs them and returns
 * one fixed message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Prism.Events;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models;
using TaldaTra.Shared;
using TaldaTra.Shared.EventArgs;
using TaldaTra.Shared.Resources;
using TaldaTra.LorveTra.Requests;
using TaldaTra.LorveTra.Responses;

namespace TaldaTra.LorveTra;

/// <summary>
/// Implements ILorveTraClient; one instance holds one HttpClientService, so URL and token updates
/// received by event apply to every later call made through this client.
/// </summary>
public class LorveTraClient : ILorveTraClient
{
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Created in the constructor rather than injected; every method here sends its request through
    /// it, and it receives its base URL and header token only through the event handlers below.
    /// </summary>
    private readonly HttpClientService _httpClientService;
    private readonly ILogger _logger;
    private readonly IAuthService _authService;

    public LorveTraClient(
        ILoggerFactory loggerFactory,
        IEventAggregator eventAggregator,
        IAuthService authService
    )
    {
        _logger = loggerFactory.CreateLogger<LorveTraClient>();
        _eventAggregator = eventAggregator;
        _authService = authService;
        _httpClientService = new HttpClientService(
            loggerFactory.CreateLogger<HttpClientService>(),
            _eventAggregator,
            authService
        );

        // Prism runs subscribers on the publisher thread by default, so HintsApiUrl is assigned
        // before InstanceSet is published and its listeners can rely on the new URL.
        _eventAggregator.GetEvent<InstanceSelected>().Subscribe(url =>
        {
            _httpClientService.HintsApiUrl = Constants.HintsServiceUrl(url);
            _eventAggregator.GetEvent<InstanceSet>().Publish(url);
        });

        // Each new token replaces the previous one on the shared service; nothing in this class
        // clears it.
        _eventAggregator.GetEvent<TokenAvailable>().Subscribe(token =>
        {
            _httpClientService.HeaderToken = token;
        });
    }

    public int ConsecutiveApiErrors { get; set; }
    
    public async Task<Result<List<PellenixLocation>, string>> GetAllLocations(PellenixStore store)
    {
        // The base URL comes from the store passed in, not from the HintsApiUrl last set by
        // InstanceSelected.
        var baseUrl = Constants.HintsServiceUrl(store.GetUrlSafeIdentifier());
        // The restaurant id is fixed at 1 in the path, matching the RestaurantId sent when a
        // location is created.
        var requestUri = $"{baseUrl}" + "util/location/restaurant/1/get";
        
        _logger.LogInformation("Get all location request: {0}", requestUri);

        try
        {
            var apiResult = await _httpClientService.GetApiCall<LocationResponseDto>(requestUri);
            
            if (apiResult.IsError)
                return Result<List<PellenixLocation>, string>.Failed(apiResult.Error);
            
            // Each item of the response's Data list is mapped to a PellenixLocation.
            return Result<List<PellenixLocation>, string>.Ok(PellenixMapper.Map<Responses.LocationDto, PellenixLocation>(apiResult.Value.Data));
        }
        catch(Exception ex)
        {
            // Any exception from the call or from the mapping ends up as the fixed resource
            // message; the detail reaches only the log.
            return Result<List<PellenixLocation>, string>.Failed(InternalExceptionHandler(ex));
        }
    }

    public async Task<Result<DeviceQueue, string>> GetNextActionFromTheDeviceQueue(PellenixStore store, PellenixLocation location)
    {
        var baseUrl = Constants.HintsServiceUrl(store.GetUrlSafeIdentifier());
        var path = $"hardware/activity/location/{location.Name}";
        var requestUri = $"{baseUrl}{path}";

        try
        {
            var apiResult = await _httpClientService.GetApiCall<NextActionFromDeviceQueueDto>(requestUri);
            
            if (apiResult.IsError)
                return Result<DeviceQueue, string>.Failed(apiResult.Error);
            
            // If the mapper yields null, an empty DeviceQueue is returned instead, so an Ok result
            // never carries a null value.
            return Result<DeviceQueue, string>.Ok(PellenixMapper.Map<DeviceQueueDto, DeviceQueue>(apiResult.Value.Data) ?? new DeviceQueue());
        }
        catch(Exception ex)
        {
            return Result<DeviceQueue, string>.Failed(InternalExceptionHandler(ex));
        }
    }
    
    public async Task<Result<string, string>> CreateANewLocation(string locationName, string appVersion)
    {
        _logger.LogInformation("Create location {name} request: {0}", locationName, "util/location/create");
        
        try
        {
            // RestaurantId and CurrentFlag are sent as the fixed value 1; only the name and the
            // agent version vary per call.
            var newLocation = new LocationDto()
            {
                RestaurantId = 1,
                Name = locationName,
                CurrentFlag = 1,
                HardwareAgentVersion = appVersion
            };
            
            // Posts to a relative path rather than a store-specific URI, so the target depends on
            // how HttpClientService resolves paths.
            var resultDto = await _httpClientService.PostApiCall<CreateDeviceResponseDto>("util/location/create", newLocation);

            // Only the error's Type is passed on, and the success text is fixed; no data from
            // CreateDeviceResponseDto reaches the caller.
            return resultDto.IsOk ? Result<string, string>.Ok("Create a new location successful") : Result<string, string>.Failed(resultDto.Error.Type);
        }
        catch (Exception ex)
        {
            return Result<string, string>.Failed(InternalExceptionHandler(ex));
        }
    }

    public async Task<Result<string, string>> UpdateLocation(PellenixStore store, PellenixLocation location)
    {
        var requestUri = Constants.HintsServiceUrl(store.GetUrlSafeIdentifier()) + "util/location/update";
        
        _logger.LogInformation("Update location {name} request: {0}", location.Name, requestUri);
        
        try
        {
            // The model is mapped back to a LocationDto; the reply is deserialized as
            // LocationResponseDto, but only whether it succeeded is used.
            var locationDto = PellenixMapper.Map<PellenixLocation, LocationDto>(location);
            var apiResponse = await _httpClientService.PutApiCall<LocationResponseDto>(requestUri, locationDto);

            return apiResponse.IsOk ? Result<string, string>.Ok("Update location successful") : Result<string, string>.Failed(apiResponse.Error);
        }
        catch (Exception ex)
        {
            return Result<string, string>.Failed(InternalExceptionHandler(ex));
        }
    }

    public async Task<Result<PellenixConfig, string>> GetConfig(string code)
    {
        _logger.LogInformation("Get {0}", code);
        var path = $"config/restaurant/1/config/decode/{code}";
        
        try
        {
            // Like CreateANewLocation, this passes a relative path, not a URI built from a store.
            var apiResult = await _httpClientService.GetApiCall<ConfigResponseDto>(path);

            if (apiResult.IsError)
                return Result<PellenixConfig, string>.Failed(apiResult.Error);
            
            // First takes the first mapped config; an empty Data list makes First throw
            // InvalidOperationException, which the catch below turns into the generic failure
            // message.
            return Result<PellenixConfig, string>.Ok(PellenixMapper.Map<ConfigDto, PellenixConfig>(apiResult.Value.Data).First());

        }
        catch(Exception ex)
        {
            return Result<PellenixConfig, string>.Failed(InternalExceptionHandler(ex));
        }
    }

    public async Task<Result<PellenixImage, string>> UploadImage(PellenixStore store, PellenixLocation location, string imagePath, string restaurantId, string fileDescription, string uploadType, string typeId, string detailName)
    {
        var baseUrl = Constants.HintsServiceUrl(store.GetUrlSafeIdentifier());
        var path = "file/restaurant/1/image/upload/general";
        var requestUri = $"{baseUrl}{path}";

        _logger.LogInformation("Uploading image to restaurant: {0}", imagePath);

        try
        {
            // Disposing the multipart content also disposes the file and string parts added to it,
            // once the post completes or throws.
            using (var multiContent = new MultipartFormDataContent())
            {
                // The whole file is read into memory first; a missing or unreadable path throws
                // here and is reported through InternalExceptionHandler.
                var fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(imagePath));
                // The file part is labelled image/png whatever the file's extension.
                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("image/png");

                multiContent.Add(fileContent, "file", Path.GetFileName(imagePath));
                multiContent.Add(new StringContent(fileDescription), "fileDescription");
                multiContent.Add(new StringContent(uploadType), "uploadType");
                multiContent.Add(new StringContent(typeId), "typeId");
                multiContent.Add(new StringContent(detailName), "detailName");

                var apiResult = await _httpClientService.PostApiCall<ImageUploadResponseDto>(requestUri, multiContent, "SellPellenix");

                // On success an empty PellenixImage is returned; nothing from
                // ImageUploadResponseDto is copied into it.
                return apiResult.IsOk ? Result<PellenixImage, string>.Ok(new PellenixImage()) : Result<PellenixImage, string>.Failed(apiResult.Error.Type);
            }
        }
        catch (Exception ex)
        {
            return Result<PellenixImage, string>.Failed(InternalExceptionHandler(ex));
        }
    }

    /// <summary>
    /// Reachability is judged by fetching the build-number config: an API error or an exception
    /// both give false, and only exceptions are logged.
    /// </summary>
    public async Task<bool> HealthCheck()
    {
        _logger.LogInformation("Get all location request: {0}", "util/location/restaurant/1/get");
        try
        {
            var mainApiResult = await _httpClientService.GetApiCall<HealthCheckResponseDto>("config/restaurant/1/config/buildnumber");

            if (mainApiResult.IsError)
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Healthcheck Failed.");
            return false;
        }
    }

    public async Task<Result<PellenixTokens, TaldaTra.Logic.Models.ErrorResponse>> Login(string username, string password)
    {
        _logger.LogInformation("BUILD CONFIGURATION: RELEASE");
        _logger.LogInformation("Login attempt - API URL: " + Constants.GatewayUrl);
        _logger.LogInformation("Login attempt - Login Path: " + Constants.GatewayUrl + "/auth-v2/login");
        
        try
        {
            var loginRequest = new LoginRequestDto
            {
                username = username,
                password = password
            };

            // The login JSON is UTF-8 encoded, then base64 encoded, and sent as a quoted JSON
            // string rather than an object. Base64 turns n bytes into 4 × ceil(n/3) characters, so
            // a 31-byte JSON becomes 44 characters, or a 46-character body with the quotes.
            var jsonString = JsonSerializer.Serialize(loginRequest);
            var base64EncodedString = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
            var jsonContent = new StringContent($"\"{base64EncodedString}\"", Encoding.UTF8, "application/json");
            // Goes to the gateway, not the hints service, and passes "MSO" as the third argument
            // where the other posts pass "SellPellenix".
            var apiResult = await _httpClientService.PostApiCall<LoginResponseDto>(Constants.GatewayUrl + "/auth-v2/login", jsonContent, "MSO");

            if (apiResult.IsOk)
            {
                var tokens = apiResult.Value.Tokens;
                // Only ExpiresIn is logged; the token strings themselves are not written to the
                // log.
                _logger.LogInformation(apiResult.Value.Tokens.ExpiresIn.ToString());
                // The expiry is dropped: PellenixTokens is built from just the access and refresh
                // tokens.
                return Result<PellenixTokens, TaldaTra.Logic.Models.ErrorResponse>.Ok(new PellenixTokens(tokens.AccessToken, tokens.RefreshToken));
            }

            return Result<PellenixTokens, TaldaTra.Logic.Models.ErrorResponse>.Failed(apiResult.Error);
        }
        catch (Exception ex)
        {
            // Exceptions are wrapped in an ErrorResponse so callers get the same failure type as
            // for API errors; the timestamp is UTC in the ISO 8601 round-trip "o" format.
            return Result<PellenixTokens, TaldaTra.Logic.Models.ErrorResponse>.Failed(new TaldaTra.Logic.Models.ErrorResponse
            {
                Type = "Exception",
                Message = ex.Message,
                Timestamp = DateTime.UtcNow.ToString("o"),
                Service = "AuthService",
                ServiceVersion = "1.0"
            });
        }
    }

    public async Task<Result<PellenixProfile, string>> GetProfile()
    {
        var requestUri = Constants.GatewayUrl + "/associate/v1/profile";
        _logger.LogInformation("Get profile request: {0}", requestUri);

        try
        {
            var apiResult = await _httpClientService.GetApiCall<ProfileResponseDto>(requestUri);

            if (apiResult.IsOk)
            {
                // Unlike the hints calls, the whole response DTO is mapped, not a Data property.
                var profile = PellenixMapper.Map<ProfileResponseDto, PellenixProfile>(apiResult.Value);
                _logger.LogInformation("Profile retrieved successfully.");
                return Result<PellenixProfile, string>.Ok(profile);
            }

            _logger.LogWarning("Failed to retrieve profile. Error: {0}", apiResult.Error);
            return Result<PellenixProfile, string>.Failed(apiResult.Error);
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, "HTTP error occurred while fetching profile.");
            return Result<PellenixProfile, string>.Failed("Network error occurred while retrieving profile.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An unexpected error occurred while fetching profile.");
            return Result<PellenixProfile, string>.Failed(InternalExceptionHandler(ex));
        }
    }

    public async Task<Result<List<PellenixStore>, string>> GetEntityDetails(string organizationId, List<string> entityIds)
    {
        var requestUri = $"{Constants.GatewayUrl}/organization/v1/organizations/{organizationId}/entities/details";
        _logger.LogInformation("Get entity details request: {0}", requestUri);
        try
        {
            var requestBody = new EntityDetailsRequestDto { entityIds = entityIds };

            var jsonString = JsonSerializer.Serialize(requestBody);
            var jsonContent = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // The reply is a bare JSON array, deserialized as a list of EntityDetailsResponseDto.
            var apiResult = await _httpClientService.PostApiCall<List<TaldaTra.LorveTra.Responses.EntityDetailsResponseDto>>(requestUri, jsonContent, "SellPellenix");

            if (apiResult.IsOk)
            {
                // One PellenixStore is made per returned DTO, in response order; an empty array
                // gives an empty list.
                return Result<List<PellenixStore>, string>.Ok(
                    apiResult.Value.Select(dto => PellenixMapper.Map<TaldaTra.LorveTra.Responses.EntityDetailsResponseDto, PellenixStore>(dto)).ToList()
                );
            }
            else
            {
                // The error Type is logged here, but it is not handed back to the caller.
                _logger.LogError("Error in GetStores API call: {0}", apiResult.Error.Type);
                return Result<List<PellenixStore>, string>.Failed("");
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception occurred in GetStores method");
            return Result<List<PellenixStore>, string>.Failed(InternalExceptionHandler(e));
        }
    }

    public async Task<Result<PellenixTokens, TaldaTra.Logic.Models.ErrorResponse>> RefreshToken(string accessToken, string refreshToken)
    {
        // Both tokens travel as URL-encoded form fields, not JSON, and this body is built before
        // the try block.
        var formContent = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "accessToken", accessToken },
            { "refreshToken", refreshToken }
        });

        try
        {
            _logger.LogInformation("Attempting token refresh");
            var apiResult = await _httpClientService.PostApiCall<TokenDto>(Constants.GatewayUrl + "/auth-v2/tokens/refresh", formContent, "SellPellenix");
            
            if (apiResult.IsOk)
            {
                var tokenResponse = apiResult.Value;
                // The new pair replaces both tokens in the result; this method does not publish
                // TokenAvailable itself.
                return Result<PellenixTokens, TaldaTra.Logic.Models.ErrorResponse>.Ok(new PellenixTokens(tokenResponse.AccessToken, tokenResponse.RefreshToken));
            }
            
            return Result<PellenixTokens, TaldaTra.Logic.Models.ErrorResponse>.Failed(apiResult.Error);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing token");
            return Result<PellenixTokens, TaldaTra.Logic.Models.ErrorResponse>.Failed(new TaldaTra.Logic.Models.ErrorResponse
            {
                Type = "Exception",
                Message = ex.Message,
                Timestamp = DateTime.UtcNow.ToString("o"),
                Service = "AuthService",
                ServiceVersion = "1.0"
            });
        }
    }
    
    /// <summary>
    /// Logs the exception with its stack trace and returns the same localized resource text
    /// whatever the exception, so every failure routed here looks alike to callers.
    /// </summary>
    private string InternalExceptionHandler(Exception ex)
    {
        _logger.LogError(ex, "Error getting location from api:");
        return PellenixResource.ErrorGettingDataFromApi;
    }
}
