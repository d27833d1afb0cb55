namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// One worker type (an operating system image) that the dynamic worker service can lease, with
/// the dates between which it is offered. A dynamic worker pool names its type by <see cref="Type"/>.
/// </summary>
public class DynamicWorkerType
{
    public string Id { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public DateTime? StartDateUtc { get; set; }

    public DateTime? DeprecationDateUtc { get; set; }

    public DateTime? EndOfLifeDateUtc { get; set; }
}
