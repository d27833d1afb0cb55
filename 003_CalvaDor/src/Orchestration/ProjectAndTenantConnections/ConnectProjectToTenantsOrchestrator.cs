/*
 * Handles the timed domain event for a project-to-tenants connection task by connecting one batch
 * of its pending tenants. It takes up to ten unprocessed connections, then loads the task's user
 * and that user's principal. It runs a ConnectProjectToManyTenantsCommand through the mediator,
 * inside a unit of work scoped to that principal. Each tenant that the response reports as
 * connected or failed is marked on the task, and the task is then written back to its store.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ProjectAndTenantConnections;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.Orchestration.ProjectAndTenantConnections;

public class ConnectProjectToTenantsOrchestrator : IHandleDomainEvent<ConnectProjectToTenantsTaskTimePassedDomainEvent>
{
    readonly IDocumentStore<ConnectProjectToTenantsTask, Core.Features.Projects.MessageContracts.ConnectProjectToTenantsTaskId> taskStore;
    readonly IDocumentStore<User, UserId> userStore;
    readonly IOctopusPrincipalLoader octopusPrincipalLoader;
    readonly IPrincipalScopedUnitOfWorkExecutorProvider principalScopedUnitOfWorkExecutorProvider;
    /// <summary>
    /// This caps the batch size. With 25 unprocessed connections, one event sends only the first 10
    /// and leaves the other 15 untouched on the task.
    /// </summary>
    const int ConnectionsToAttemptPerBatch = 10;

    public ConnectProjectToTenantsOrchestrator(
        IDocumentStore<ConnectProjectToTenantsTask, Core.Features.Projects.MessageContracts.ConnectProjectToTenantsTaskId> taskStore,
        IDocumentStore<User, UserId> userStore,
        IOctopusPrincipalLoader octopusPrincipalLoader,
        IPrincipalScopedUnitOfWorkExecutorProvider principalScopedUnitOfWorkExecutorProvider
    )
    {
        this.taskStore = taskStore;
        this.userStore = userStore;
        this.octopusPrincipalLoader = octopusPrincipalLoader;
        this.principalScopedUnitOfWorkExecutorProvider = principalScopedUnitOfWorkExecutorProvider;
    }

    public async Task Handle(ConnectProjectToTenantsTaskTimePassedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        var task = domainEvent.Task;
        // ToArray materializes the batch once, so the Mark calls below on the same task cannot
        // change which connections were sent.
        var connections = task.Unprocessed().Take(ConnectionsToAttemptPerBatch).ToArray();
        var user = await userStore.GetAsync(task.UserId, cancellationToken);

        // The principal is built for the task's user, with a None authentication source labelled
        // with this handler's name, so the command acts as that user.
        var principal = await octopusPrincipalLoader.GetPrincipalForUser(user,
                AuthenticationSourceDescriptor.None("ConnectProjectToTenantsOrchestrator"),
                cancellationToken);

        var command = new ConnectProjectToManyTenantsCommand(task.SpaceId, task.ProjectId, connections);

        // The mediator is resolved inside the principal-scoped unit of work, so the command's work
        // runs under that principal and within that unit of work.
        var response = await principalScopedUnitOfWorkExecutorProvider.GetExecutor(principal)
                .Execute<IMediator, ConnectProjectToManyTenantsResponse>(async (mediator, token) =>
                    {
                        return await mediator
                            .Do<ConnectProjectToManyTenantsCommand, ConnectProjectToManyTenantsResponse>(command, token);
                    },
                    cancellationToken);

        // Tenants that appear in neither SuccessfulConnections nor FailedConnections are left
        // unmarked.
        foreach (var tenantId in response.SuccessfulConnections)
        {
            task.MarkConnected(tenantId);
        }

        foreach (var tenantId in response.FailedConnections)
        {
            task.MarkFailed(tenantId);
        }

        // This saves the marked task. Until this update runs, the Mark calls only change the task
        // object held in memory.
        await taskStore.Update(task, cancellationToken);
    }
}
