using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;

/// <summary>
/// The id of the execution of one Jira Service Desk action; its completion event carries it back.
/// </summary>
public class JiraExecutionId : GuidTinyType
{
    public JiraExecutionId(Guid value) : base(value)
    {
    }
}
