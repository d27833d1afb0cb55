using Octopus.TinyTypes;

namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// The id under which an execution asked for an Argo CD sync; the sync events carry it back so the
/// execution can match them.
/// </summary>
public class ExternalArgoCDSyncId : GuidTinyType
{
    public ExternalArgoCDSyncId(Guid value) : base(value)
    {
    }
}
