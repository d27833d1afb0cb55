/*
 * Returns the newest worker-tools image reference for each supported OS, read from a remote tag
 * registry and cached in memory for ten minutes. Handle caches the fetch Task itself under a
 * single key, so callers within the expiry window reuse that Task instead of sending their own
 * request. GetLatestImagesFromDockerHub reads one page of tag names. GetLatestTagForOs then picks,
 * for each OS in a fixed list, the tag with the highest numeric version. Any failure reaches
 * callers as a DomainException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using NuGet.Versioning;
using Octopus.Core.Features.WorkerToolsLatestImages.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Diagnostics;
using Octopus.Core.Http;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.WorkerToolsLatestImages;

public class GetWorkerToolsLatestImagesRequestHandler : IHandleRequest<GetWorkerToolsLatestImagesRequest, GetWorkerToolsLatestImagesResponse>
{
    static readonly string CacheKey = "GetWorkerToolsLatestImagesRequestHandler";
    const string WorkerToolsTagsUrl = "https://registry.hub.docker.com/v2/repositories/octopusdeploy/worker-tools/tags";
    readonly IOctopusHttpClientFactory httpClientFactory;
    readonly IMemoryCache memoryCache;
    readonly IClock clock;

    public GetWorkerToolsLatestImagesRequestHandler(IOctopusHttpClientFactory httpClientFactory, IMemoryCache memoryCache, IClock clock)
    {
        this.httpClientFactory = httpClientFactory;
        this.memoryCache = memoryCache;
        this.clock = clock;
    }

    public async Task<GetWorkerToolsLatestImagesResponse> Handle(GetWorkerToolsLatestImagesRequest request, CancellationToken cancellationToken)
    {
        // The cached value is a Task, not its result, so a failed fetch is cached as well: its
        // exception is rethrown to every caller until the entry expires.
        var latestImages = memoryCache.GetOrCreate<Task<IDictionary<string, string>>>(CacheKey, entry =>
        {
            entry.AbsoluteExpiration = clock.GetLocalTime().AddMinutes(10);
            // The shared fetch is not tied to any single caller's cancellation token, so cancelling
            // one request does not fault the shared result for later callers.
            return GetLatestImagesFromDockerHub(CancellationToken.None);
        });

        try
        {
            // WaitAsync lets this caller stop waiting when its token is cancelled, while the
            // shared fetch keeps running.
            var latestImagesResult = await latestImages.WaitAsync(cancellationToken);
            return new(latestImagesResult);
        }
        catch (Exception e)
        {
            // Every exception is rethrown as a DomainException carrying the printed exception
            // text. This includes registry errors, parse errors and this caller's own cancellation
            // from WaitAsync.
            throw new DomainException(e.PrettyPrint());
        }
    }

    async Task<IDictionary<string, string>> GetLatestImagesFromDockerHub(CancellationToken cancellationToken)
    {
        using var httpClient = httpClientFactory.CreateClient();
        // Only the first page of up to 100 tags is requested, so a matching tag outside that page
        // is never considered.
        var httpRequest = new HttpRequestMessage(HttpMethod.Get, WorkerToolsTagsUrl + "?page_size=100");
        httpClient.Timeout = TimeSpan.FromSeconds(30);
        var httpResponse = await httpClient.SendAsync(httpRequest, cancellationToken);
        if (!httpResponse.IsSuccessStatusCode)
        {
            throw new Exception($"Request to {WorkerToolsTagsUrl} failed with {httpResponse.StatusCode}:{httpResponse.ReasonPhrase}");
        }

        var content = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
        // Expects a JSON object whose results array holds entries with a name field; a response of
        // any other shape throws here, and Handle wraps that exception.
        dynamic root = JsonConvert.DeserializeObject(content);
        var tags = ((IEnumerable<dynamic>)root.results)
            .Select(result => (string)result.name)
            .ToList();

        string[] osList = ["windows.ltsc2019", "windows.ltsc2022", "ubuntu.22.04"];
        var latestTags = new Dictionary<string, string>();

        foreach (var os in osList)
        {
            // An OS with no matching tag gets no entry, so the dictionary can hold fewer than
            // three keys or none at all.
            if (GetLatestTagForOs(tags, os) is { Length: > 0 } latestTag)
            {
                latestTags[os] = $"octopusdeploy/worker-tools:{latestTag}";
            }
        }

        return latestTags;
    }

    static string? GetLatestTagForOs(IEnumerable<string> tags, string os)
    {
        // Escaping the OS name makes its dots match literally. The pattern is unanchored, so the
        // returned value is the matched text, which runs from the version digits to the end of the
        // tag.
        var osRegex = @"(?<major>\d+)\.(?<minor>\d+)\.(?<patch>\d+)-" + Regex.Escape(os) + ".*";
        // Versions are compared as integers, not as strings. With tags 1.2.3-ubuntu.22.04 and
        // 1.10.0-ubuntu.22.04, the major parts tie at 1 and the minor parts compare 10 > 2, so
        // 1.10.0 wins. A string comparison would pick 1.2.3.
        var match = tags.Select(tag => Regex.Match(tag, osRegex, RegexOptions.IgnoreCase))
            .Where(match => match.Success)
            .OrderByDescending(match => int.Parse(match.Groups["major"].Value))
            .ThenByDescending(match => int.Parse(match.Groups["minor"].Value))
            .ThenByDescending(match => int.Parse(match.Groups["patch"].Value))
            .Select(match => match.Value)
            .FirstOrDefault();
        // Null when no tag matches this OS.
        return match;
    }
}
