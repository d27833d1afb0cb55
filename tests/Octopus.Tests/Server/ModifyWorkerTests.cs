/*
 * Drives the modify-worker command handler to move an SSH worker to an account restricted to one
 * environment. Expects the change to be refused with a message saying the account is not available
 * globally.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Workers;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Tests.Server;

using Worker = Octopus.Core.Model.Machines.Workers.Worker;

public class ModifyWorkerTests
{
    [Fact]
    public async Task An_ssh_worker_cannot_be_changed_to_an_account_limited_to_an_environment()
    {
        var space = new SpaceId("Spaces-1");
        var workers = Substitute.For<IDocumentStore<Worker, string>>();
        // The stored worker starts on an SSH endpoint bound to Accounts-1, so the command is a
        // change of account.
        workers.GetAsync("Workers-1", Arg.Any<CancellationToken>())
            .Returns(new Worker(space, new WorkerId("Workers-1"), "ssh01", "ssh01", new SshEndpoint { AccountId = "Accounts-1" }));
        var account = new SpaceAccount(space, new AccountId("Accounts-2"), "Scoped", "scoped", Substitute.For<AccountDetails>());
        // Restricting Accounts-2 to Environments-1 is the only thing that sets it apart from an
        // unrestricted account in this setup.
        account.ChangeEnvironmentIds([new DeploymentEnvironmentId("Environments-1")]);
        var accounts = Substitute.For<IReadOnlyDocumentStore<SpaceAccount, string>>();
        // WithQueryContext returns the same substitute, so the handler's GetAsync after it still
        // reaches the stubbed account.
        accounts.WithQueryContext(default!).ReturnsForAnyArgs(accounts);
        accounts.GetAsync("Accounts-2", Arg.Any<CancellationToken>()).Returns(account);
        var endpoints = Substitute.For<ICreateEndpointFromEndpointResource>();
        // Whatever resource arrives, the endpoint factory yields an SSH endpoint naming
        // Accounts-2, the account under test.
        endpoints.Create(default!, default, default).ReturnsForAnyArgs(new SshEndpoint { AccountId = "Accounts-2" });
        var handler = new ModifyWorkerCommandHandler(workers, Substitute.For<IReadOnlyDocumentStore<Octopus.Core.Model.Policies.MachinePolicy, string>>(),
            Substitute.For<IReadOnlyDocumentStore<Octopus.Core.Model.WorkerPools.WorkerPool, string>>(), Substitute.For<IReadOnlyDocumentStore<Octopus.Core.Model.Users.User, CalvaDor.MessageContracts.Features.Users.UserId>>(),
            Substitute.For<Octopus.Core.Features.Workers.Mapping.ICreateWorkerResourceFromWorker>(), endpoints, Substitute.For<Octopus.Core.Model.Users.IOctopusPrincipalInternal>(),
            Substitute.For<IMediator>(), Substitute.For<Octopus.Core.Infrastructure.DomainEvents.IDomainEventBroker>(), Substitute.For<Octopus.Core.Persistence.Slugs.ISlugProvider<Worker, string>>(), accounts);
        // The command keeps the name and slug, passes an empty worker pool collection and points
        // the endpoint resource at Accounts-2.
        var command = new ModifyWorkerCommand(space, new MachineId("Workers-1"), "ssh01", false, new SshEndpointResource { AccountId = "Accounts-2" }, new ReferenceCollection<WorkerPoolId>()) { Slug = "ssh01" };

        // The refusal is a DomainException thrown from Handle, not a returned validation result.
        var refusal = await Assert.ThrowsAsync<DomainException>(() => handler.Handle(command, CancellationToken.None));

        Assert.Contains("not available globally", refusal.Message);
    }
}
