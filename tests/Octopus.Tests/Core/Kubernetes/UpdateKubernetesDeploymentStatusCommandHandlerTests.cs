/*
 * Tests that the Kubernetes deployment status handler ignores a report with a lower check count
 * than the one already applied. The store serves a single record, so both reports update the same
 * object. The first report, Successful with check count 3, is applied; the second, InProgress with
 * check count 2, must leave the record unchanged.
 */
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Tests.Core.Kubernetes;

public class UpdateKubernetesDeploymentStatusCommandHandlerTests
{
    [Fact]
    public async Task A_replayed_older_report_does_not_overwrite_a_newer_one()
    {
        var space = new SpaceId("Spaces-1");
        var task = new ServerTaskId("ServerTasks-1");
        var target = new MachineId("Machines-1");
        var record = new KubernetesTaskResourceStatus(new KubernetesTaskResourceStatusId("KubernetesTaskResourceStatus-1"), space, "web", task, target,
            "cluster", "action", "step", "uid", "Deployment", "apps", "default", "InProgress", "first", 1, false);
        var store = Substitute.For<IDocumentStore<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId>>();
        // Query context returns the same substitute, so the handler's query sees the stubbed
        // record.
        store.WithQueryContext(Arg.Any<IOctopusQueryContext>(), Arg.Any<string>()).Returns(store);
        store.Query().Returns(_ => new[] { record }.AsQueryable());
        var handler = new UpdateKubernetesDeploymentStatusCommandHandler(store);

        // Builds reports whose task, target and resource fields match the record, so only the
        // status and the check count change between the two calls.
        UpdateKubernetesDeploymentStatusCommand Report(string status, int checkCount) =>
            new(space, task, target, "cluster", "action", "step", "uid", "web", "Deployment", "apps", "default", status, status, false, checkCount);

        await handler.Handle(Report("Successful", 3), CancellationToken.None);
        await handler.Handle(Report("InProgress", 2), CancellationToken.None);

        Assert.Equal("Successful", record.Status);
        Assert.Equal(3, record.CheckCount);
    }
}
