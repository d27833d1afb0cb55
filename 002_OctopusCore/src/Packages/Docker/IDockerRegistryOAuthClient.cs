/*
 * HTTP client for Docker registries that use OAuth. It exposes its underlying HttpClient and
 * returns its results as strings.
 */
using System;
using Octopus.Versioning;
using Octopus.Diagnostics;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Packages.Docker;

public interface IDockerRegistryOAuthClient
{
    HttpClient Client { get; }
    /// <summary>
    /// GetAll streams its results lazily as an IAsyncEnumerable. GetAllPages gathers everything
    /// into one list, so use it when every page is needed up front.
    /// </summary>
    IAsyncEnumerable<string> GetAll(Uri url, ICredentials credentials, CancellationToken cancellationToken);
    Task<string> Get(Uri url, ICredentials credentials, CancellationToken cancellationToken);
    Task<string> Get(Uri url, ICredentials credentials, Dictionary<string, IEnumerable<string>>? additionalHeaders, CancellationToken cancellationToken);
    Task<IList<string>> GetAllPages(Uri url, ICredentials credentials, CancellationToken cancellationToken);
}
