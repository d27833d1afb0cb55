/*
 * Produces a preview of what a runbook snapshot would run in one environment, optionally for one
 * tenant. Handle resolves the tenant when the request names one and builds a tenant tag tester
 * from it. It then loads the snapshot, its project, the snapshot's runbook process, the target
 * environment and the snapshot's project variable set. PreviewResourceCreator receives all of
 * these, along with the target, variable-set and parent-environment stores, a per-action
 * applicability predicate and the snapshot's library variable set IDs. Its result is wrapped in
 * the response.
 */
using System.Linq;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using Octopus.Variables;

namespace Octopus.Core.Features.Runbooks
{
    public class GetRunbookRunPreviewForRunbookSnapshotRequestHandler : IHandleRequest<GetRunbookRunPreviewForRunbookSnapshotRequest, GetRunbookRunPreviewForRunbookSnapshotResponse>
    {
        readonly TagTesterFactory tagTesterFactory;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public GetRunbookRunPreviewForRunbookSnapshotRequestHandler(
            TagTesterFactory tagTesterFactory,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
        {
            this.tagTesterFactory = tagTesterFactory;
            this.tenantDocumentStore = tenantDocumentStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.parentEnvironmentDocumentStore = parentEnvironmentDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public async Task<GetRunbookRunPreviewForRunbookSnapshotResponse> Handle(GetRunbookRunPreviewForRunbookSnapshotRequest request, CancellationToken cancellationToken)
        {
            // The tenant is optional. A null Tenant or an empty value leaves tenant null, and
            // GetOrNullAsync can also return null. Everything after this point therefore has to
            // cope with having no tenant.
            var tenantId = request.Tenant?.Value;
            Tenant? tenant = null;
            if (!String.IsNullOrEmpty(tenantId))
                tenant = await tenantDocumentStore.GetOrNullAsync(tenantId, cancellationToken);

            // The tag tester is built from a one-element array holding the mapped tenant, and this
            // happens even when tenant is null. How a null tenant is represented is left to
            // TenantMapper.Map.
            var tagTester = await tagTesterFactory.TenantTagTesterForAsync(cancellationToken, new[] { TenantMapper.Map(tenant) });
            var runbookSnapshot = await runbookSnapshotDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            var project = await projectDocumentStore.GetAsync(runbookSnapshot.ProjectId.Value, cancellationToken);
            // The process is keyed by the snapshot's FrozenRunbookProcessId, so the preview
            // follows the process recorded on the snapshot.
            var runbookProcess = await runbookProcessDocumentStore.GetAsync(runbookSnapshot.FrozenRunbookProcessId, cancellationToken);
            var environment = await deploymentEnvironmentDocumentStore.GetAsync(request.EnvironmentId.Value, cancellationToken);
            // The variable set is read with all permissions, regardless of the caller's access. It
            // is keyed by the snapshot's ProjectVariableSetSnapshotId, so the preview uses the
            // variables recorded with the snapshot.
            var variableSetSnapshot = await variableSetDocumentStore.AsUserWithAllPermissions().GetAsync(
                new VariableSetDatabaseId(runbookSnapshot.ProjectVariableSetSnapshotId),
                cancellationToken);

            var response = await PreviewResourceCreator.CreatePreviewResource<RunbookRunPreviewResource>(
                runbookProcess,
                request.IncludeDisabledSteps,
                environment,
                variableSetSnapshot.Variables,
                tenant,
                deploymentTargetDocumentStore,
                variableSetDocumentStore,
                parentEnvironmentDocumentStore,
                (action, variables) => action.AppliesToScenarioForRunbooks(
                    environment,
                    tagTester,
                    tagTesterFactory,
                    new ReadOnlyVariableCollection(variables)),
                runbookSnapshot.LibraryVariableSetSnapshots.Select(l => l.VariableSetSnapshotId),
                tagTesterFactory,
                cancellationToken);

            return new GetRunbookRunPreviewForRunbookSnapshotResponse(response);
        }
    }
}
