/*
 * Stops the audit event for deleting a runbook run's variables, because Deleted yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;

namespace Octopus.Core.Model.Events.Contributors;

public class RunbookRunVariableSetContributor : DefaultEventContributor<RunbookRunVariables, VariableSetIdentifier>
{
    public override async IAsyncEnumerable<EventBuilder> Deleted(RunbookRunVariables document, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // This await only makes the method a valid async iterator, which ends with no events.
        await Task.CompletedTask;
        yield break;
    }
}
