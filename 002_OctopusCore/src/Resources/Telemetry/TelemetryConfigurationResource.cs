using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Telemetry;

/// <summary>
/// The telemetry settings as the API shows them; the modify command takes the same shape.
/// Last-modified details come from the document's metadata, and IsTelemetryEnforced from the
/// licence.
/// </summary>
[MessageContract]
public class TelemetryConfigurationResource : Resource
{
    public bool Enabled { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }

    public DateTimeOffset ShowAsNewUntil { get; set; }

    public bool IsTelemetryEnforced { get; set; }
}
