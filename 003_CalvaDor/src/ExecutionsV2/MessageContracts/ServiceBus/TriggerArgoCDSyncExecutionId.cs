using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The id of the execution that triggers an Argo CD sync; it maps one to one to the external sync id.
/// </summary>
public class TriggerArgoCDSyncExecutionId : GuidTinyType
{
    public TriggerArgoCDSyncExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public TriggerArgoCDSyncExecutionId() : base(Guid.NewGuid())
    {
    }
}
