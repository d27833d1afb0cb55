/*
 * Receives the dynamic environment deleted event and completes at once, without reading the event
 * or removing anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DynamicEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.DynamicEnvironments.Rules.WhenADynamicEnvironmentIsDeleted;

public class RemoveDynamicEnvironmentReadModelsForDeletedDynamicEnvironment : IEventuallyHandleEvent<DynamicEnvironmentDeletedEvent>
{
    /// <summary>
    /// The token is not observed, and the returned task is already complete.
    /// </summary>
    public async Task Handle(DynamicEnvironmentDeletedEvent eventArgs, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
