/*
 * Defines a command that records one portal operation: its source, operation name, duration,
 * whether results were discarded and an optional version-control flag. Its paired response carries
 * no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Telemetry.MessageContracts;

[MessageContract]
public class RecordPortalOperationTelemetryBffCommand : ICommand<RecordPortalOperationTelemetryBffCommand, RecordPortalOperationTelemetryBffResponse>
{
    /// <summary>
    /// This is the only constructor, and it sets every property. The setters are private, so the
    /// values stay as built.
    /// </summary>
    public RecordPortalOperationTelemetryBffCommand(string source, string operation, bool resultsDiscarded, bool? isVersionControlled, long duration)
    {
        Source = source;
        Operation = operation;
        ResultsDiscarded = resultsDiscarded;
        IsVersionControlled = isVersionControlled;
        Duration = duration;
    }
    
    [Required]
    public string Source { get; private set; }
    
    [Required]
    public string Operation { get; private set; }
    
    [Required]
    public long Duration { get; private set; }
    
    [Required]
    public bool ResultsDiscarded { get; private set; }
    
    /// <summary>
    /// The only nullable property: null means the flag was not supplied, which differs from false.
    /// </summary>
    [Optional]
    public bool? IsVersionControlled { get; private set; }
}

[MessageContract]
public class RecordPortalOperationTelemetryBffResponse
{
}
