// Stand-in for the dynamic worker leasing service's client (outside code that no registry here serves): a plain stand-in, the hosted leasing service is not rebuilt and every call fails.
using Octopus.DynamicWorkers.Client.Resources;

namespace Octopus.DynamicWorkers.Client;

public interface IDynamicWorkersClient : IDisposable
{
    ILeasesClient Leases { get; }
    IWorkerTypesClient WorkerTypes { get; }
}

public interface ILeasesClient
{
    Task<LeasingResponse> Lease(LeaseRequest request);
    Task LeaseFailed(LeaseFailedRequest request);
    Task Discharge(string leaseId);
}

public interface IWorkerTypesClient
{
    Task<IEnumerable<WorkerTypeResource>> GetAll();
}

/// <summary>
/// Raised by every call of the stand-in client: the leasing service it would talk to is not part of
/// this build.
/// </summary>
public class DynamicWorkersServiceUnavailableException(string message) : Exception(message);

/// <summary>
/// The client for the leasing service at <see cref="LeaserHostUrl"/>. This stand-in keeps its
/// settings but does not talk to the service, so each call fails; the callers treat that as an
/// unreachable service (no worker types, leasing retries until it times out).
/// </summary>
public class DynamicWorkersClient : IDynamicWorkersClient
{
    readonly Func<HttpClient> httpClientFactory;
    bool disposed;

    public DynamicWorkersClient(Func<HttpClient> httpClientFactory, string leaserHostUrl, string installationId, string apiKey, bool useCompression)
    {
        this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        LeaserHostUrl = leaserHostUrl ?? throw new ArgumentNullException(nameof(leaserHostUrl));
        InstallationId = installationId;
        ApiKey = apiKey;
        UseCompression = useCompression;
        Leases = new LeasesClient(this);
        WorkerTypes = new WorkerTypesClient(this);
    }

    public string LeaserHostUrl { get; }
    public string InstallationId { get; }
    internal string ApiKey { get; }
    public bool UseCompression { get; }

    public ILeasesClient Leases { get; }
    public IWorkerTypesClient WorkerTypes { get; }

    Task Unavailable(string operation)
    {
        if (disposed) throw new ObjectDisposedException(nameof(DynamicWorkersClient));
        return Task.FromException(new DynamicWorkersServiceUnavailableException(
            $"Cannot {operation} at {LeaserHostUrl}: the dynamic worker leasing service client is not available in this build."));
    }

    public void Dispose() => disposed = true;

    class LeasesClient(DynamicWorkersClient client) : ILeasesClient
    {
        public async Task<LeasingResponse> Lease(LeaseRequest request)
        {
            await client.Unavailable($"lease a {request.WorkerType} worker");
            throw new InvalidOperationException("unreachable");
        }

        public Task LeaseFailed(LeaseFailedRequest request) => client.Unavailable($"report failed lease request {request.RequestId}");

        public Task Discharge(string leaseId) => client.Unavailable($"discharge lease {leaseId}");
    }

    class WorkerTypesClient(DynamicWorkersClient client) : IWorkerTypesClient
    {
        public async Task<IEnumerable<WorkerTypeResource>> GetAll()
        {
            await client.Unavailable("list worker types");
            throw new InvalidOperationException("unreachable");
        }
    }
}
