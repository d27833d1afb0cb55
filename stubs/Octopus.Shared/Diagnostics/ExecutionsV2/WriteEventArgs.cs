// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Newtonsoft.Json;
using Octopus.Diagnostics;

namespace Octopus.Shared.Diagnostics.ExecutionsV2;

/// <summary>What goes with one task log message through the masker: whose log, what kind, any error and progress.</summary>
public class WriteEventArgs
{
    public WriteEventArgs(string correlationId, LogCategory category, Exception? error, int progressPercentage = 0)
    {
        CorrelationId = correlationId;
        Category = category;
        Error = error;
        ProgressPercentage = progressPercentage;
    }

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CorrelationId { get; set; }
    public LogCategory Category { get; set; }

    /// <summary>Kept in memory only: a message held back in stored state comes back without it.</summary>
    [JsonIgnore]
    public Exception? Error { get; set; }

    public int ProgressPercentage { get; set; }
}
