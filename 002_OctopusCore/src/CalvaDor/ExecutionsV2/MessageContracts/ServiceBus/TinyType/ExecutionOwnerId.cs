using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the document that owns an execution: the project of a deployment or the runbook of a runbook run.
/// </summary>
public class ExecutionOwnerId : CaseSensitiveStringTinyType
{
    public ExecutionOwnerId(string value) : base(value)
    {
    }

    // A runbook run's execution is owned by its runbook.
    public RunbookId ToRunbookRunOwnerId() => new(Value);
}
