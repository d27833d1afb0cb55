// Stand-in for the dynamic worker leasing service's client (outside code that no registry here serves): the request and response shapes this program reads and writes.
namespace Octopus.DynamicWorkers.Client.Resources;

public class LeaseRequest(string requestId, string serverThumbprint, string? leaseId, string workerType)
{
    public string RequestId { get; } = requestId;
    public string ServerThumbprint { get; } = serverThumbprint;
    public string? LeaseId { get; } = leaseId;
    public string WorkerType { get; } = workerType;
}

public class LeaseFailedRequest(string requestId, string? leaseId, string image)
{
    public string RequestId { get; } = requestId;
    public string? LeaseId { get; } = leaseId;
    public string Image { get; } = image;
    public string? LastStatus { get; set; }
    public int PollAttempts { get; set; }
    public TimeSpan TimeWaited { get; set; }
    public string? Reason { get; set; }
}

public class LeasingResponse
{
    public bool Success { get; set; }
    public LeaseResult? LeaseResult { get; set; }
    public LeasingError? Error { get; set; }
}

public class LeaseResult
{
    public string LeaseId { get; set; } = "";
    public string WorkerId { get; set; } = "";
    public string? WorkerState { get; set; }
    public bool IsWorkerReady { get; set; }
    public long RetryInMs { get; set; }
    public string HostName { get; set; } = "";
    public int Port { get; set; }
    public string WorkerThumbprint { get; set; } = "";
    public bool IsDeprecated { get; set; }
    public DateTime? EndOfLifeDate { get; set; }
}

public class LeasingError
{
    public string? Message { get; set; }
}

public class WorkerTypeResource
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Description { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? DeprecationDateUtc { get; set; }
    public DateTime? EndOfLifeDateUtc { get; set; }
}
