using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The id of the execution that verifies an Argo CD application is healthy; it maps one to one to the external id.
/// </summary>
public class VerifyArgoCDApplicationHealthyExecutionId : GuidTinyType
{
    public VerifyArgoCDApplicationHealthyExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public VerifyArgoCDApplicationHealthyExecutionId() : base(Guid.NewGuid())
    {
    }
}
