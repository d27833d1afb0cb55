/*
 * Reports server runtime facts as a message contract: versions, working set in bytes, thread and
 * minimum thread pool counts, and uptime.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

[MessageContract]
public class SystemInfoResource : Resource
{
    public string? Version { get; set; }
    public string? OSVersion { get; set; }
    public long WorkingSetBytes { get; set; }
    public string? ClrVersion { get; set; }
    public int ThreadCount { get; set; }
    public int MinThreadPoolCount { get; set; }
    public TimeSpan Uptime { get; set; }
}
