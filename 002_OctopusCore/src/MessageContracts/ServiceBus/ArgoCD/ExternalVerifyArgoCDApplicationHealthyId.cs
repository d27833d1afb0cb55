using Octopus.TinyTypes;

namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// The id under which an execution asked for an Argo CD application sync interruption; the creation
/// events carry it back so the execution can match them.
/// </summary>
public class ExternalVerifyArgoCDApplicationHealthyId : GuidTinyType
{
    public ExternalVerifyArgoCDApplicationHealthyId(Guid value) : base(value)
    {
    }
}
