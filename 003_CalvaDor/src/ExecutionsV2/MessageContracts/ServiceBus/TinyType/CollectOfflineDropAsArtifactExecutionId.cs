using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the execution that collects an offline drop as an artifact.
/// </summary>
public class CollectOfflineDropAsArtifactExecutionId : CaseSensitiveStringTinyType
{
    public CollectOfflineDropAsArtifactExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public CollectOfflineDropAsArtifactExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}
