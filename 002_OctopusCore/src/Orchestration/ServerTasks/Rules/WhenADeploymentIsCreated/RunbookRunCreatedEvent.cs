using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Orchestration.ServerTasks.Rules.WhenADeploymentIsCreated;

/// <summary>
/// This is a queued message contract; the constructor parameter name and order must keep matching
/// what was already serialised.
/// </summary>
[MessageContract]
public class RunbookRunCreatedEvent : IEvent
{
    //ORDER IMPORTANT - if you change the ctor arguments, you can break already queued tasks
    public RunbookRunCreatedEvent(string blockingThreadType)
    {
        BlockingThreadType = blockingThreadType;
    }
    [Required]
    public string BlockingThreadType { get; }
}
