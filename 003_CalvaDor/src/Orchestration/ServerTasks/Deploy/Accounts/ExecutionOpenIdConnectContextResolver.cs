/*
 * Collects the documents that describe an execution for OpenID Connect: the account, space,
 * project and its group, environment, and an optional tenant and runbook. It packs them with the
 * custom claims into an ExecutionOpenIdConnectContext. The account is read first, and the method
 * returns null before any other lookup when the account's details are not OIDC details. Later
 * lookups depend on earlier ones: the project gives the group id, an ephemeral environment gives
 * its parent, and the project's persistence settings with the snapshot decide how the runbook is
 * keyed. All reads are awaited one after another.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Git;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public class ExecutionOpenIdConnectContextResolver : IExecutionOpenIdConnectContextResolver
    {
        private readonly IReadOnlyDocumentStore<SpaceAccount, string> spaceAccountStore;
        private readonly IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountStore;
        private readonly IReadOnlyDocumentStore<Core.Model.Spaces.Space, string> spaceStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        private readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupStore;
        private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore;
        private readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        private readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;

        public ExecutionOpenIdConnectContextResolver(
            IReadOnlyDocumentStore<SpaceAccount, string> spaceAccountStore,
            IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountStore,
            IReadOnlyDocumentStore<Core.Model.Spaces.Space, string> spaceStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore)
        {
            this.spaceAccountStore = spaceAccountStore;
            this.platformHubAccountStore = platformHubAccountStore;
            this.spaceStore = spaceStore;
            this.projectStore = projectStore;
            this.projectGroupStore = projectGroupStore;
            this.environmentStore = environmentStore;
            this.tenantStore = tenantStore;
            this.runbookStore = runbookStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
        }

        /// <summary>
        /// Returns null only for non-OIDC accounts; otherwise it returns a context built from the
        /// looked-up documents.
        /// </summary>
        public async Task<ExecutionOpenIdConnectContext?> Resolve(AccountOidcContext accountOidcContext, CancellationToken cancellationToken)
        {
            // The flag picks the store. The cast to Account gives both branches of the conditional
            // a common type, so the later code can read Details from either kind of account.
            var account = accountOidcContext.IsPlatformHubAccount
                ? (Account)await platformHubAccountStore.GetAsync(accountOidcContext.AccountId, cancellationToken)
                : await spaceAccountStore.GetAsync(accountOidcContext.AccountId, cancellationToken);

            // This check comes before the other reads, so non-OIDC accounts cost one lookup.
            if (account.Details is not IOpenIdConnectAccountDetails)
            {
                return null;
            }

            var space = await spaceStore.GetAsync(accountOidcContext.SpaceId.Value, cancellationToken);
            var project = await projectStore.GetAsync(accountOidcContext.ProjectId.Value, cancellationToken);
            // Needs the project loaded first, since the group id comes from the project document
            // rather than from the context.
            var projectGroup = await projectGroupStore.GetAsync(project.ProjectGroupId, cancellationToken);
            var environment = await environmentStore.GetAsync(accountOidcContext.EnvironmentId.Value, cancellationToken);

            DeploymentEnvironmentBase? parentEnvironment = null;
            // An ephemeral environment is swapped for its parent in the final context. For
            // example, an ephemeral environment whose ParentEnvironmentId is X puts environment X
            // in the context.
            if (environment is EphemeralDeploymentEnvironment ephemeralDeploymentEnvironment)
            {
                parentEnvironment = await environmentStore.GetAsync(ephemeralDeploymentEnvironment.ParentEnvironmentId, cancellationToken);
            }

            Tenant? tenant = null;
            // With no tenant id the tenant stays null; there is no lookup.
            if (accountOidcContext.TenantId != null)
            {
                tenant = await tenantStore.GetAsync(accountOidcContext.TenantId.Value, cancellationToken);
            }

            Runbook? runbook = null;
            // Only runbook executions load a runbook; any other execution type leaves it null.
            if (accountOidcContext.ExecutionType == ExecutionType.Runbook)
            {
                // Both this setting and a commit on the snapshot are needed for the Git key. If
                // either is missing, the database key is used.
                var runbooksInGit = project.PersistenceSettings.HasRunbooksInGit();
                // The execution's snapshot id is converted to a runbook run snapshot id to read
                // the snapshot document.
                var snapshot = await runbookSnapshotStore.GetAsync(accountOidcContext.ExecutionSnapshotId.ToRunbookRunSnapshotId().Value, cancellationToken);
                // The owner id is the runbook id in both key forms below.
                var ownerIdValue = accountOidcContext.ExecutionOwnerId.ToRunbookRunOwnerId().Value;
                if (runbooksInGit && snapshot.GitReference?.GitCommit != null)
                {
                    // The snapshot's pinned commit, not the moving ref, locates the runbook version.
                    runbook = await runbookStore.GetAsync(new RunbookGitId(project.Id.ToProjectId(), snapshot.GitReference.GitCommit.ToGitRef(), ownerIdValue), cancellationToken);
                }
                else
                {
                    // Also taken for projects with runbooks in Git when the snapshot has no commit
                    // recorded.
                    runbook = await runbookStore.GetAsync(new RunbookDatabaseId(ownerIdValue), cancellationToken);
                }
            }

            // Passes parentEnvironment ?? environment, so the parent is used only when one was
            // loaded above.
            var openIDConnectContext = new ExecutionOpenIdConnectContext(space, account, project, projectGroup, parentEnvironment ?? environment, tenant, accountOidcContext.ExecutionType, runbook);
            // Custom claims are applied after construction rather than passed to the constructor.
            openIDConnectContext.ChangeCustomClaims(accountOidcContext.CustomClaims);
            return openIDConnectContext;
        }
    }
}
