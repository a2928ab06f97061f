/*
 * Sends authenticated JSON requests to a web API and turns each reply into a Result holding either
 * the deserialized DTO or an error. Every public call first gets a fresh HttpClient from
 * InitializeHttpClient, adds a bearer header from the auth service's access token, sends the
 * request, and hands the response to GetDtoObject for parsing. HintsApiUrl and HeaderToken are
 * shared state read whenever a client is built, and a SignOut event clears both. PUT and GET
 * report errors as a string, while both POST overloads return a full ErrorResponse.
 */
using TaldaTra.Shared;

namespace TaldaTra.LorveTra;

using Logic.Interfaces;
using Logic.Models;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Shared.EventArgs;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

internal class HttpClientService
{
    /// <summary>
    /// Used only to serialize request bodies; responses are parsed in GetDtoObject with separate
    /// options that set only camel-case naming.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly ILogger _logger;

    private readonly IAuthService _authService;

    /// <summary>
    /// Fallback base address, read by InitializeHttpClient whenever a call's path is not an
    /// absolute URI.
    /// </summary>
    public string HintsApiUrl { get; set; } = string.Empty;

    /// <summary>
    /// When non-empty, sent as the x-requested-with header on every client built afterwards.
    /// </summary>
    public string HeaderToken { get; set; } = string.Empty;

    public HttpClientService(ILogger logger, IEventAggregator eventAggregator, IAuthService authService)
    {
        _logger = logger;
        _authService = authService;
        // 64 * 1024 * 1024 gives a 67,108,864-byte buffer; camel case writes a property such as
        // RestaurantId as restaurantId.
        _jsonSerializerOptions = new JsonSerializerOptions()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultBufferSize = 64 * 1024 * 1024,
            MaxDepth = 64,
        };

        // Both SignOut handlers reset shared state, so clients built later carry neither the old
        // base address nor the old header token.
        eventAggregator.GetEvent<SignOut>().Subscribe(() => 
        {
            HintsApiUrl = string.Empty;
        });
        eventAggregator.GetEvent<SignOut>().Subscribe(() =>
        {
            HeaderToken = string.Empty;
        });
    }

    /// <summary>
    /// Serializes requestObject to JSON and PUTs it; on a failed reply only the ErrorResponse Type
    /// is kept, so callers see a value such as "UnknownError" rather than the message.
    /// </summary>
    public async Task<Result<TDto, string>> PutApiCall<TDto>(string path, object requestObject)
    {
        var result = InitializeHttpClient(path);

        if (result.IsError) return Result.Failed<TDto, string>(result.Error);

        // Each call owns a new client, disposed when the method returns; disposing it also
        // disposes the handler created in InitializeHttpClient.
        using var httpClient = result.Value;

        try
        {
            httpClient.DefaultRequestHeaders.Add($"Authorization", $"Bearer {_authService.Tokens.AccessToken}");
            var content = new StringContent(JsonSerializer.Serialize(requestObject, _jsonSerializerOptions), Encoding.UTF8, "application/json");

            _logger.LogInformation($"PUT request {httpClient.BaseAddress}{path}");

            var response = await httpClient.PutAsync(path, content);

            var dtoResult = await GetDtoObject<TDto>(response);

            return dtoResult.IsOk ? Result.Ok<TDto, string>(dtoResult.Value) : Result.Failed<TDto, string>(dtoResult.Error.Type);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while api call");
            return Result.Failed<TDto, string>("Error while api call");
        }
    }

    /// <summary>
    /// Posts content the caller has already built, adding x-application and x-requested-with
    /// headers; application defaults to "SellPellenix".
    /// </summary>
    public async Task<Result<TDto, ErrorResponse>> PostApiCall<TDto>(string path, HttpContent content, string application = "SellPellenix")
    {
        var result = InitializeHttpClient(path);

        if (result.IsError)
        {
            _logger.LogError(path, result.Error);
            // Initialization failures name this class as Service, unlike errors built from a
            // response, which use "API".
            return Result.Failed<TDto, ErrorResponse>(new ErrorResponse
            {
                Type = "InitializationError",
                Message = result.Error,
                Timestamp = DateTime.UtcNow.ToString("o")
                ,Service = nameof(HttpClientService)
                ,ServiceVersion = "1.0"
            });
        }

        using var httpClient = result.Value;

        try
        {
            httpClient.DefaultRequestHeaders.Add($"x-application", application);
            httpClient.DefaultRequestHeaders.Add($"x-requested-with", _authService.Tokens.AccessToken);
            httpClient.DefaultRequestHeaders.Add($"Authorization", $"Bearer {_authService.Tokens.AccessToken}");

            await content.ReadAsStringAsync();

            // Raises the 15-second timeout set in InitializeHttpClient to 300 seconds; this has to
            // happen before the client sends its first request, because HttpClient rejects Timeout
            // changes after that.
            httpClient.Timeout = TimeSpan.FromSeconds(300);

            var response = await httpClient.PostAsync(path, content);

            var dtoResult = await GetDtoObject<TDto>(response);

            if (dtoResult.IsOk)
            {
                // Use the TDto value if the result is successful
                return Result.Ok<TDto, ErrorResponse>(dtoResult.Value);
            }

            // Log the error response object
            _logger.LogInformation($"{dtoResult.Error}");
            // Use the ErrorResponse object from the dtoResult
            return Result.Failed<TDto, ErrorResponse>(dtoResult.Error);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while api call");
            return Result.Failed<TDto, ErrorResponse>(new ErrorResponse
            {
                Type = "Exception",
                Message = e.Message,
                Timestamp = DateTime.UtcNow.ToString("o")
                ,Service = nameof(HttpClientService)
                ,ServiceVersion = "1.0"
            });
        }
    }

    /// <summary>
    /// JSON overload that serializes requestObject like PutApiCall but keeps the whole
    /// ErrorResponse on failure; an HttpContent argument binds to the other overload, since it is
    /// the more specific match.
    /// </summary>
    public async Task<Result<TDto, ErrorResponse>> PostApiCall<TDto>(string path, object requestObject)
    {
        var result = InitializeHttpClient(path);

        if (result.IsError)
        {
            return Result.Failed<TDto, ErrorResponse>(new ErrorResponse
            {
                Type = "InitializationError",
                Message = result.Error,
                Timestamp = DateTime.UtcNow.ToString("o")
                ,Service = nameof(HttpClientService)
                ,ServiceVersion = "1.0"
            });
        }

        using var httpClient = result.Value;

        try
        {
            httpClient.DefaultRequestHeaders.Add($"Authorization", $"Bearer {_authService.Tokens.AccessToken}");
            var content = new StringContent(JsonSerializer.Serialize(requestObject, _jsonSerializerOptions), Encoding.UTF8, "application/json");
            _logger.LogInformation($"POST request {httpClient.BaseAddress}{path}");

            var response = await httpClient.PostAsync(path, content);

            var dtoResult = await GetDtoObject<TDto>(response);

            return dtoResult.IsOk ? Result.Ok<TDto, ErrorResponse>(dtoResult.Value) : Result.Failed<TDto, ErrorResponse>(dtoResult.Error);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while api call");
            return Result.Failed<TDto, ErrorResponse>(new ErrorResponse
            {
                Type = "Exception",
                Message = e.Message,
                Timestamp = DateTime.UtcNow.ToString("o")
                ,Service = nameof(HttpClientService)
                ,ServiceVersion = "1.0"
            });
        }
    }

    /// <summary>
    /// GET with a bearer header and no body; failed replies are reduced to the ErrorResponse Type,
    /// and exceptions to a message naming the full request address.
    /// </summary>
    public async Task<Result<TDto, string>> GetApiCall<TDto>(string path)
    {
        var result = InitializeHttpClient(path);

        if (result.IsError) return Result.Failed<TDto, string>(result.Error);

        using var httpClient = result.Value;

        httpClient.DefaultRequestHeaders.Add($"Authorization", $"Bearer {_authService.Tokens.AccessToken}");

        try
        {
            var responseMessage = await httpClient.GetAsync(path);

            var dtoResult = await GetDtoObject<TDto>(responseMessage);

            return dtoResult.IsOk ? Result.Ok<TDto, string>(dtoResult.Value) : Result.Failed<TDto, string>(dtoResult.Error.Type);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"API ERROR | GET request {httpClient.BaseAddress}{path}");

            return Result.Failed<TDto, string>($"API ERROR | GET request {httpClient.BaseAddress}{path}");
        }
    }

    /// <summary>
    /// Reads the body as text before checking the status, so both branches can log or parse it. A
    /// non-success reply is parsed as an ErrorResponse, falling back to UnknownError carrying the
    /// raw body when it is not valid JSON; a success reply is parsed as TDto.
    /// </summary>
    private async Task<Result<TDto, ErrorResponse>> GetDtoObject<TDto>(HttpResponseMessage responseMessage)
    {
        var stringContent = await responseMessage.Content.ReadAsStringAsync();

        if (!responseMessage.IsSuccessStatusCode)
        {
            _logger.LogError($"API ERROR | {responseMessage.StatusCode} | {stringContent}");
            try
            {
                var errorResponse = JsonSerializer.Deserialize<ErrorResponse>(stringContent, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                return Result.Failed<TDto, ErrorResponse>(errorResponse);
            }
            catch (JsonException)
            {
                return Result.Failed<TDto, ErrorResponse>(new ErrorResponse
                {
                    Type = "UnknownError",
                    Message = stringContent,
                    Timestamp = DateTime.UtcNow.ToString("o")
                    ,Service = "API"
                    ,ServiceVersion = "1.0"
                });
            }
        }

        try
        {
            var dto = JsonSerializer.Deserialize<TDto>(stringContent, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            });

            // A body of the JSON literal null yields null for a reference type and becomes a
            // DeserializationError instead of an Ok with no value.
            return dto != null
                ? Result.Ok<TDto, ErrorResponse>(dto)
                : Result.Failed<TDto, ErrorResponse>(new ErrorResponse
                {
                    Type = "DeserializationError",
                    Message = "Deserialization returned null",
                    Timestamp = DateTime.UtcNow.ToString("o")
                    ,Service = "API"
                    ,ServiceVersion = "1.0"
                });
        }
        catch (JsonException ex)
        {
            // Malformed JSON in a success reply, such as an HTML page returned with status 200, is
            // reported as JsonException with the parser's message.
            _logger.LogError(ex, "JSON deserialization error");
            return Result.Failed<TDto, ErrorResponse>(new ErrorResponse
            {
                Type = "JsonException",
                Message = ex.Message,
                Timestamp = DateTime.UtcNow.ToString("o")
                ,Service = "API"
                ,ServiceVersion = "1.0"
            });
        }
        catch (Exception e)
        {
            // Any other failure while parsing becomes a generic Exception error instead of
            // propagating to the caller.
            _logger.LogError(e, "Error while working on content");
            return Result.Failed<TDto, ErrorResponse>(
                new ErrorResponse
                {
                    Type = "Exception",
                    Message = e.Message
                    ,Timestamp = DateTime.UtcNow.ToString("o")
                    ,Service = "API"
                    ,ServiceVersion = "1.0"
                });
        }
    }

/// <summary>
/// Returns a client configured for a single call, or fails on a null, empty or whitespace url
/// without creating anything.
/// </summary>
private Result<HttpClient, string> InitializeHttpClient(string url)
{
    if (string.IsNullOrWhiteSpace(url))
    {
        _logger.LogWarning("Invalid URL");
        return Result.Failed<HttpClient, string>("Invalid URL");
    }

    var handler = new HttpClientHandler();
    // SslProtocols.None leaves the choice of TLS version to the operating system instead of fixing
    // one.
    handler.SslProtocols = SslProtocols.None;

    // An absolute url becomes the base address itself, and the later request using that same
    // absolute string ignores the base; a relative one such as orders/7 is resolved against
    // HintsApiUrl, which must then hold an absolute URI, for example after SignOut has cleared it.
    var httpClient = new HttpClient(handler)
    {
        BaseAddress = Uri.TryCreate(url, UriKind.Absolute, out var absoluteUrl) ? absoluteUrl : new Uri(HintsApiUrl),
        Timeout = TimeSpan.FromSeconds(15)
    };

    // Skipped when HeaderToken is empty, as it is before being set or after SignOut.
    if (!string.IsNullOrWhiteSpace(HeaderToken))
    {
        httpClient.DefaultRequestHeaders.Add($"x-requested-with", HeaderToken);
    }

    return Result.Ok<HttpClient, string>(httpClient);
}
}
