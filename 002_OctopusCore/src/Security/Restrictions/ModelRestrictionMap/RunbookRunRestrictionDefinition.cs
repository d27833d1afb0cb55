/*
 * Guards runbook runs in two chained layers. The conventional rules scope view, create and delete
 * permissions by environment, project and tenant, and they leave editing to the system. A custom
 * restriction then checks creation: a principal with RunbookEdit on the run's project may create
 * any run. Other principals may only run the published snapshot, or, when the project keeps its
 * runbooks in Git, a run with no snapshot or with a snapshot taken from the default branch. The
 * helper functions load the project, runbook and snapshot through an executor with all
 * permissions, so these lookups do not depend on the caller's own rights.
 */
using System;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Git;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RunbookRunRestrictionDefinition : SpaceDocumentRestrictionDefinition<RunbookRun, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RunbookRun, string> restrictionBuilder)
            => restrictionBuilder.AddConventionalRestriction(
                    conventions => conventions
                        .View(Permission.RunbookRunView)
                        .OnlySystemCanEdit()
                        .Create(Permission.RunbookRunCreate)
                        .Delete(Permission.RunbookRunDelete),
                    scoping => scoping
                        .Environment(m => m.EnvironmentId)
                        .Project(m => m.ProjectId)
                        .Tenant(m => m.TenantId))
                .And()
                .AddCustomRestriction<ConsumersCanOnlyRunPublishedSnapshotsRestriction>();
    }

    /// <summary>
    /// Declares RunbookEdit, scoped by projects or by projects via tenants, as the permission this
    /// restriction consults.
    /// </summary>
    [ApplicableSpacePermissions(
        Permission.RunbookEdit,
        PermissionScoping.Projects | PermissionScoping.ProjectsViaTenants
    )]
    public class ConsumersCanOnlyRunPublishedSnapshotsRestriction
        : SpaceDocumentRestriction<RunbookRun>
    {
        public override RestrictionResult CanCreate(
            RunbookRun model,
            ISpacePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // This is the RunbookEdit result for the run's project. Every fallback path returns it
            // as the denial.
            var hasRunbookEditPermission = principal.When
                .Using(Permission.RunbookEdit)
                .ForProject(model.ProjectId)
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.RunbookEdit);

            // Editors of the project can create runs of any snapshot, so no documents need
            // loading.
            if (hasRunbookEditPermission.IsAllowed)
            {
                return hasRunbookEditPermission;
            }

            // For Git-backed runbooks the published-snapshot check is skipped. RunbooksAreInGit
            // also sets the captured project that SnapshotIsFromDefaultBranch reads, so it must
            // run first.
            if (RunbooksAreInGit(out var project))
            {
                // A null snapshot id is allowed before SnapshotIsFromDefaultBranch runs, because
                // that helper loads the snapshot by this id. For example, a snapshot taken from
                // refs/heads/feature in a project whose default branch is main falls back to the
                // denial.
                return model.RunbookSnapshotId == null || SnapshotIsFromDefaultBranch()?
                    RestrictionResult.Allow()
                    : hasRunbookEditPermission;
            }

            // For runbooks stored in the database, non-editors may only run the snapshot currently
            // published for the runbook.
            if (SnapshotIsPublished())
            {
                return RestrictionResult.Allow();
            }

            return hasRunbookEditPermission;

            bool SnapshotIsPublished()
            {
                var store = queryExecutor.AsUserWithAllPermissions();

                var runbook = store.LoadRequired<Runbook, RunbookIdentifier>(new RunbookDatabaseId(model.RunbookId));
                // The null check stops a runbook with nothing published from matching a run whose
                // snapshot id is also null.
                return runbook.PublishedRunbookSnapshotId != null &&
                       runbook.PublishedRunbookSnapshotId == model.RunbookSnapshotId;
            }

            bool RunbooksAreInGit(out Project project)
            {
                var store = queryExecutor.AsUserWithAllPermissions();

                project = store.LoadRequired<Project, string>(model.ProjectId.Value);

                // Returns true only when the project uses Git persistence and its conversion state
                // marks runbooks as in Git. A Git project whose runbooks are not converted still
                // takes the published-snapshot path.
                return project.PersistenceSettings is GitPersistenceSettings { ConversionState.RunbooksAreInGit: true};
            }
            
            bool SnapshotIsFromDefaultBranch()
            {
                var store = queryExecutor.AsUserWithAllPermissions();
            
                var snapshot = store.LoadRequired<RunbookSnapshot, string>(model.RunbookSnapshotId); 
                
                // A snapshot without a GitReference counts as not on the default branch.
                var publishedRunbookRef = snapshot.GitReference;

                // The pattern match also binds the project's Git settings. A project without Git
                // persistence yields false here.
                if (project.PersistenceSettings is not GitPersistenceSettings gitPersistenceSettings ||
                    publishedRunbookRef == null)
                {
                    return false;
                }

                // Compares full ref names exactly, so "main" is compared as "refs/heads/main" and
                // a ref differing only in letter case is not the default branch.
                return publishedRunbookRef.GitRef.Equals(gitPersistenceSettings.DefaultBranch.ToCanonicalName(), StringComparison.Ordinal);
            }
        }
    }
}
