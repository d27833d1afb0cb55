/*
 * Sends JSON requests to the GitHub App service, reading its base URL from configuration on every
 * call. All public methods go through SendInternal, which builds the URL, adds an optional bearer
 * token and JSON body, and returns the response only on a success status. Any other status becomes
 * a GitHubAppException built from the error body. The generic methods then deserialize the success
 * body into the requested type, while the non-generic Post and Put discard it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Features.GitHub.AppClientContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Http;
using Serilog;

namespace Octopus.Core.Features.GitHub;

public interface IGitHubAppHttp
{
    /// <summary>
    /// Get's token may be null, and then no Authorization header is sent.
    /// </summary>
    Task<TResponse> Get<TResponse>(string route, string? token, CancellationToken cancellationToken) where TResponse : class;
    Task<TResponse> Post<TResponse>(string route, string token, CancellationToken cancellationToken) where TResponse : class;
    Task<TResponse> Post<TResponse>(string route, string token, object? payload, CancellationToken cancellationToken) where TResponse : class;
    Task Post(string route, string token, object? payload, CancellationToken cancellationToken);
    Task Put(string route, string token, object payload, CancellationToken cancellationToken);
}

public class GitHubAppHttp : IGitHubAppHttp
{
    readonly IGitHubAppConfigurationRepository gitHubAppConfigurationRepository;
    readonly ILogger logger;
    /// <summary>
    /// One HttpClient from the factory, reused for every request this instance sends.
    /// </summary>
    readonly HttpClient client;


    public GitHubAppHttp(IGitHubAppConfigurationRepository gitHubAppConfigurationRepository, ILogger logger, IOctopusHttpClientFactory clientFactory)
    {
        this.gitHubAppConfigurationRepository = gitHubAppConfigurationRepository;
        this.logger = logger;
        this.client = clientFactory.CreateClient();
    }


    public async Task<TResponse> Get<TResponse>(string route, string? token, CancellationToken cancellationToken) where TResponse : class
    {
        return await Send<TResponse>(HttpMethod.Get, route, token, null, cancellationToken);
    }

    public async Task<TResponse> Post<TResponse>(string route, string token, CancellationToken cancellationToken) where TResponse : class
    {
        return await Send<TResponse>(HttpMethod.Post, route, token, null, cancellationToken);
    }

    public async Task<TResponse> Post<TResponse>(string route, string token, object? payload, CancellationToken cancellationToken) where TResponse : class
    {
        return await Send<TResponse>(HttpMethod.Post, route, token, payload, cancellationToken);
    }

    public async Task Post(string route, string token, object? payload, CancellationToken cancellationToken)
    {
        // The response is disposed without its body being read. Only the success check in
        // SendInternal matters here.
        using var _ = await SendInternal(HttpMethod.Post, route, token, payload, cancellationToken);
    }

    public async Task Put(string route, string token, object payload, CancellationToken cancellationToken)
    {
        using var _ = await SendInternal(HttpMethod.Put, route, token, payload, cancellationToken);
    }

    async Task<TResponse> Send<TResponse>(HttpMethod method, string route, string? token, object? payloadObject, CancellationToken cancellationToken)
    {
        var httpResponse = await SendInternal(method, route, token, payloadObject, cancellationToken);

        // Disposes the response when Send returns, after its body has been read.
        using var _ = httpResponse;
        var response = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonConvert.DeserializeObject<TResponse>(response);
        // A body that deserializes to null, such as the JSON literal null, counts as a failure and
        // is logged with its raw text.
        if (result == null)
        {
            logger.Error("GitHub App Error: Failed to deserialize GitHub App response for {Route}. Response: {Response}", route, response);
            throw new GitHubAppException("Could not deserialize response to " + typeof(TResponse).Name);
        }

        return result;
    }

    async Task<HttpResponseMessage> SendInternal(HttpMethod method, string route, string? token, object? payloadObject, CancellationToken cancellationToken)
    {
        var url = await BuildUrl(route, cancellationToken);
        // The request is disposed when this method returns. The response handed back stays usable,
        // and the caller must dispose it.
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (payloadObject != null)
        {
            var payload = new StringContent(JsonConvert.SerializeObject(payloadObject), Encoding.UTF8, "application/json");
            request.Content = payload;
        }

        var httpResponse = await client.SendAsync(request, cancellationToken);

        if (httpResponse.IsSuccessStatusCode)
        {
            return httpResponse;
        }

        // ParseError either returns a GitHubAppException or throws one itself, so a failed status
        // always ends in an exception here.
        var exception = await ParseError(httpResponse, request.RequestUri, cancellationToken);

        throw exception;
    }

    /// <summary>
    /// When the body parses into Error, the exception carries the service's message, code, user
    /// message and status. Otherwise the failure is logged and a status-only exception naming the
    /// request URI is thrown.
    /// </summary>
    async Task<GitHubAppException> ParseError(HttpResponseMessage httpResponse, Uri? requestUri, CancellationToken cancellationToken)
    {
        var errorMessageFromStatus = $"GitHub app returned a {httpResponse.StatusCode} response for {requestUri}";
        var response = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
        if (!TryDeserialize(response, out Error? githubAppError))
        {
            logger.Error("GitHub App Error: Failed to deserialize GitHub App error response for {Route}. Response: {Response}", requestUri?.ToString(), response);
            throw new GitHubAppException(errorMessageFromStatus, httpResponse.StatusCode);
        }

        return new GitHubAppException(githubAppError.Message, githubAppError.ErrorCode, githubAppError.UserMessage, httpResponse.StatusCode);
    }

    /// <summary>
    /// Returns false both when parsing throws a JsonException and when it yields null. A caller
    /// that gets true can therefore use result without a null check.
    /// </summary>
    static bool TryDeserialize<T>(string input, [NotNullWhen(true)] out T? result)
    {
        try
        {
            result = JsonConvert.DeserializeObject<T>(input);
        }
        catch (JsonException)
        {
            result = default;
            return false;
        }

        return result != null;
    }

    async Task<string> BuildUrl(string route, CancellationToken cancellationToken)
    {
        var baseUrl = await gitHubAppConfigurationRepository.GetGitHubAppUrl(cancellationToken);
        // Slashes are trimmed from both ends of the base URL so that exactly one slash separates
        // it from the route. A base ending in a slash plus the route connections gives
        // base/connections.
        return $"{baseUrl.Trim('/')}/{route}";
    }
}

/// <summary>
/// Shape of the error body the GitHub App service returns on a failed request.
/// </summary>
record Error(string Message, string ErrorCode, string UserMessage);
