/*
 * Finds the stored documents that point at a given document. The constructor registers a fixed
 * table of edges. Each edge pairs the type being looked up with a referencing document type, a SQL
 * filter built from the looked-up document, and an optional in-memory check. FindReferences walks
 * that table and keeps the edges whose first type matches the argument's runtime type. It runs
 * their queries inside the caller's transaction and adds a ReferencingDocument for each hit.
 * Filters that search the raw JSON column with a substring pattern are coarse, so those edges
 * reload the rows and confirm that the id sits in the expected field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Client.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.RelationalStorage;
using Octopus.Variables.Special;

namespace Octopus.Core.Persistence.Indexes
{
    /// <summary>
    /// Holds the edge table for the lifetime of the instance. Its results depend only on that table
    /// and on the transaction passed to FindReferences.
    /// </summary>
    public class DocumentUsageFinder : IDocumentUsageFinder
    {
        /// <summary>
        /// Only the constructor fills this list, through Relationship, and FindReferences reads it
        /// in registration order. Edges registered earlier therefore put their hits earlier in the
        /// returned list.
        /// </summary>
        readonly List<IRelationshipFollower> relationships = new List<IRelationshipFollower>();

        /// <summary>
        /// Each call below registers one edge. The first type argument is matched against the
        /// document given to FindReferences, the second is the table that gets queried, and the
        /// identifier tags every hit from that edge. Column names in the Where strings must exist
        /// on the queried type's table.
        /// </summary>
        public DocumentUsageFinder()
        {

            // Plain column equality: an API key is reported when its UserId column equals the
            // user's id.
            Relationship<User, ApiKey>(RelationshipIdentifier.ApiKeyToUser,
                (user, query) => query.Where("[UserId] = @id").Parameter("id", user.Id));

            // Artifacts are found by direct equality on their EnvironmentId column, and on the
            // next edge on their ProjectId column.
            Relationship<DeploymentEnvironment, Artifact>(RelationshipIdentifier.ArtifactToEnvironment,
                (env, query) => query.Where("[EnvironmentId] = @id").Parameter("id", env.Id));

            Relationship<Project, Artifact>(RelationshipIdentifier.ArtifactToProject,
                (proj, query) => query.Where("[ProjectId] = @id").Parameter("id", proj.Id));

            // Declared on IDocument, so FollowsFrom passes for any document type implementing it.
            // Every lookup of such a document therefore also searches artifacts whose
            // RelatedDocumentIds column holds its id.
            Relationship<IDocument, Artifact>(RelationshipIdentifier.ArtifactToRelatedDocuments,
                (document, query) => query.Where("[RelatedDocumentIds] LIKE @docId").LikeParameter("docId", document.Id));

            // The LIKE filter wraps the id in percent signs, so it only narrows the candidates. It
            // also matches an id embedded in a longer one, such as X-1 inside X-12, or the id
            // appearing anywhere else in the JSON. The refine step keeps a process only when some
            // action's Octopus.Action.Template.Id property value equals the id.
            Relationship<ActionTemplate, DeploymentProcess>(RelationshipIdentifier.CurrentDeploymentProcessToStepTemplate,
                (document, query) => query.Where("[JSON] LIKE @docId").Parameter("docId", "%" + document.Id + "%"),
                (document, deploymentProcesses) => deploymentProcesses
                    .Select(deploymentProcess => new
                    {
                        deploymentProcess,
                        documentIds = new ReferenceCollection(
                            deploymentProcess.Steps.SelectMany(step => step.Actions, (step, action) => new
                                {
                                    step,
                                    action
                                })
                                .SelectMany(a => a.action.Properties, (a, property) => new
                                {
                                    a,
                                    property
                                })
                                .Where(a => a.property.Key == "Octopus.Action.Template.Id")
                                .Select(a => a.property.Value.ToString())
                                )
                    })
                    .Where(a => a.documentIds.Contains(document.Id))
                    .Select(a => a.deploymentProcess));

            // These columns are searched with LIKE through LikeParameter instead of equality. The
            // returned rows are reported as they come, with no in-memory check.
            Relationship<DeploymentEnvironment, DashboardConfiguration>(RelationshipIdentifier.DashboardConfigurationToEnvironment,
                (env, query) => query.Where("[IncludedEnvironmentIds] LIKE @docId").LikeParameter("docId", env.Id));

            Relationship<Project, DashboardConfiguration>(RelationshipIdentifier.DashboardConfigurationToProject,
                (proj, query) => query.Where("[IncludedProjectIds] LIKE @docId").LikeParameter("docId", proj.Id));

            // Edges like this one compare a single column with the document's id using equality,
            // so they need no refine step.
            Relationship<Project, Deployment>(RelationshipIdentifier.DeploymentToProject,
                (proj, query) => query.Where("[ProjectId] = @docId").Parameter("docId", proj.Id));

            Relationship<DeploymentEnvironment, Deployment>(RelationshipIdentifier.DeploymentToEnvironment,
                (env, query) => query.Where("[EnvironmentId] = @docId").Parameter("docId", env.Id));

            // Here the id comes from the looked-up deployment itself. Its ManifestVariableSetId
            // selects the variable set whose Id equals it.
            Relationship<Deployment, VariableSet>(RelationshipIdentifier.DeploymentToVariableSet,
                (deploy, query) => query.Where("[Id] = @manifest").Parameter("manifest", deploy.ManifestVariableSetId));

            // Same shape as the previous edge: the deployment's own TaskId selects the server task
            // row.
            Relationship<Deployment, ServerTask>(RelationshipIdentifier.DeploymentToTask,
                (deploy, query) => query.Where("[Id] = @taskId").Parameter("taskId", deploy.TaskId));

            Relationship<Release, Deployment>(RelationshipIdentifier.DeploymentToRelease,
                (release, query) => query.Where("[ReleaseId] = @docId").Parameter("docId", release.Id));

            Relationship<Project, DeploymentProcess>(RelationshipIdentifier.DeploymentProcessToProject,
                (project, query) => query.Where("[OwnerId] = @docId").Parameter("docId", project.Id));

            // Refine gathers the Environments list of every action across all steps, skipping
            // actions whose list is empty. A process is reported only when some action names this
            // environment id exactly.
            Relationship<DeploymentEnvironment, DeploymentProcess>(RelationshipIdentifier.DeploymentProcessToEnvironment,
                (env, query) => query.Where("[JSON] LIKE @env").Parameter("env", "%" + env.Id + "%"),
                (env, deploymentProcesses) => deploymentProcesses
                    .Select(deploymentProcess => new
                    {
                        deploymentProcess,
                        envs = new ReferenceCollection(
                            deploymentProcess.Steps.SelectMany(step => step.Actions, (step, action) => new
                                {
                                    step,
                                    action
                                })
                                .Where(a => a.action.Environments.Count > 0)
                                .SelectMany(a => a.action.Environments)
                            )
                    })
                    .Where(a => a.envs.Contains(env.Id))
                    .Select(a => a.deploymentProcess));

            // Frozen processes are dropped before any parsing. Only actions of type Octopus.Manual
            // are inspected. Their responsible-team property is split on commas, so a value of A,B
            // yields ids A and B. A null value is filtered out first, because Split cannot be
            // called on null.
            Relationship<Team, DeploymentProcess>(RelationshipIdentifier.DeploymentProcessToManualStepResponsibleTeam, 
                (team, query) => query.Where("[JSON] LIKE @env").Parameter("env", "%" + team.Id + "%"),
                (team, deploymentProcesses) => deploymentProcesses
                    .Where(deploymentProcess => !deploymentProcess.IsFrozen)
                    .Select(deploymentProcess => new
                    {
                        deploymentProcess,
                        teams = new ReferenceCollection(
                            deploymentProcess.Steps.SelectMany(step => step.Actions, (step, action) => new
                                {
                                    step,
                                    action
                                })
                                .Where(a => a.action.ActionType == "Octopus.Manual")
                                .SelectMany(a => a.action.Properties, (a, property) => new
                                {
                                    a,
                                    property
                                })
                                .Where(a => a.property.Key == SpecialVariables.Action.Manual.ResponsibleTeamIds && a.property.Value.Value != null)
                                .SelectMany(a => a.property.Value.Value.Split(','), (a, teamId) => teamId)
                            )
                    })
                    .Where(a => a.teams.Contains(team.Id))
                    .Select(a => a.deploymentProcess));

            Relationship<DeploymentEnvironment, Interruption>(RelationshipIdentifier.InterruptionToEnvironment,
                (env, query) => query.Where("[EnvironmentId] = @docId").Parameter("docId", env.Id));

            Relationship<Project, Interruption>(RelationshipIdentifier.InterruptionToProject,
                (proj, query) => query.Where("[ProjectId] = @docId").Parameter("docId", proj.Id));

            Relationship<ServerTask, Interruption>(RelationshipIdentifier.InterruptionToTask,
                (task, query) => query.Where("[TaskId] = @docId").Parameter("docId", task.Id));

            // Same LIKE-based pattern as the dashboard edges, applied to the machine's
            // EnvironmentIds column.
            Relationship<DeploymentEnvironment, Machine>(RelationshipIdentifier.MachineToEnvironment,
                (env, query) => query.Where("[EnvironmentIds] like @envId").LikeParameter("envId", env.Id));

            // Machines whose Endpoint is not an IEndpointWithAccount fall out at the as-cast and
            // null check. The rest are kept only when the endpoint's AccountId matches the account
            // id, which rules out JSON text that merely contains it.
            Relationship<Account, Machine>(RelationshipIdentifier.MachineToAccount,
                (acc, query) => query.Where("[JSON] like @accId").Parameter("accId", "%" + acc.Id + "%"),
                (acc, machines) => machines
                    .Select(machine => new
                    {
                        machine,
                        endpointWithAccount = machine.Endpoint as IEndpointWithAccount
                    })
                    .Where(a => a.endpointWithAccount != null)
                    .Select(a => new
                    {
                        a,
                        accountId = new ReferenceCollection(a.endpointWithAccount.AccountId)
                    })
                    .Where(a => a.accountId.Contains(acc.Id))
                    .Select(a => a.a.machine));

            Relationship<DeploymentEnvironment, Account>(RelationshipIdentifier.AccountToEnvironment,
                (env, query) => query.Where("[EnvironmentIds] like @envId").LikeParameter("envId", env.Id));

            // Only actions for which RequiresAccount is true contribute, each giving the value of
            // GetAccountIdOrExpression. A process matches when one of those values equals the
            // account id.
            Relationship<Account, DeploymentProcess>(RelationshipIdentifier.DeploymentProcessToAccount,
                (acc, query) => query.Where("[JSON] LIKE @accId").Parameter("accId", "%" + acc.Id + "%"),
                (acc, deploymentProcesses) => deploymentProcesses
                    .Select(deploymentProcess => new
                    {
                        deploymentProcess,
                        accts = new ReferenceCollection(
                            deploymentProcess.Steps.SelectMany(step => step.Actions, (step, action) => new
                                {
                                    step,
                                    action
                                })
                                .Where(a => a.action.RequiresAccount())
                                .Select(a => a.action.GetAccountIdOrExpression())
                            )
                    })
                    .Where(a => a.accts.Contains(acc.Id))
                    .Select(a => a.deploymentProcess));

            // Refine relies on the project's IncludedLibraryVariableSetIds list rather than on the
            // JSON substring match.
            Relationship<LibraryVariableSet, Project>(RelationshipIdentifier.ProjectToLibraryVariableSet,
                (lvs, query) => query.Where("[JSON] like @lvsId").Parameter("lvsId", "%" + lvs.Id + "%"),
                (lvs, projects) => projects
                    .Where(project => project.IncludedLibraryVariableSetIds.Contains(lvs.Id)));

            Relationship<ProjectGroup, Project>(RelationshipIdentifier.ProjectToProjectGroup,
                (projectGroup, query) => query.Where("[ProjectGroupId] = @docId").Parameter("docId", projectGroup.Id));

            Relationship<Lifecycle, Project>(RelationshipIdentifier.ProjectToLifecycle,
                (lifecycle, query) => query.Where("[LifecycleId] = @docId").Parameter("docId", lifecycle.Id));

            Relationship<Lifecycle, Channel>(RelationshipIdentifier.ChannelToLifecycle,
                (lifecycle, query) => query.Where("[LifecycleId] = @docId").Parameter("docId", lifecycle.Id));

            // A lifecycle matches when the environment appears in any phase's
            // AutomaticDeploymentTargets or OptionalDeploymentTargets. The two lists are
            // concatenated per phase before the membership test.
            Relationship<DeploymentEnvironment, Lifecycle>(RelationshipIdentifier.LifecycleToEnvironment,
                (env, query) => query.Where("[JSON] like @envId").Parameter("envId", "%" + env.Id + "%"),
                (env, lifecycles) => lifecycles
                    .Select(lifecycle => new
                    {
                        lifecycle,
                        environments = new ReferenceCollection(lifecycle.Phases
                            .SelectMany(phase => phase.AutomaticDeploymentTargets.Concat(phase.OptionalDeploymentTargets), (phase, e) => e)
                            )
                    })
                    .Where(a => a.environments.Contains(env.Id))
                    .Select(a => a.lifecycle));

            Relationship<Project, Release>(RelationshipIdentifier.ReleaseToProject,
                (proj, query) => query.Where("[ProjectId] = @docId").Parameter("docId", proj.Id));

            Relationship<Project, Channel>(RelationshipIdentifier.ChannelToProject,
                (proj, query) => query.Where("[ProjectId] = @projectId").Parameter("projectId", proj.Id));

            // Teams are found by environment, project or member user id through LIKE on their
            // respective id columns.
            Relationship<DeploymentEnvironment, Team>(RelationshipIdentifier.TeamToEnvironment,
                (env, query) => query.Where("[EnvironmentIds] LIKE @docId").LikeParameter("docId", env.Id));

            Relationship<Project, Team>(RelationshipIdentifier.TeamToProject,
                (proj, query) => query.Where("[ProjectIds] LIKE @docId").LikeParameter("docId", proj.Id));

            Relationship<User, Team>(RelationshipIdentifier.TeamToMember,
                (user, query) => query.Where("[MemberUserIds] LIKE @docId").LikeParameter("docId", user.Id));

            // Only variables whose Scope has an Environment entry, and whose entry is not null,
            // contribute. The ContainsKey test guards the indexer, and the null test keeps
            // SelectMany from throwing on a null source.
            Relationship<DeploymentEnvironment, VariableSet>(RelationshipIdentifier.VariableSetToEnvironment,
                (env, query) => query.Where("[JSON] like @envId").Parameter("envId", "%" + env.Id + "%"),
                (env, variableSets) => variableSets
                    .Select(variableSet => new
                    {
                        variableSet,
                        environments = new ReferenceCollection(variableSet.Variables
                            .Where(variable => variable.Scope.ContainsKey(ScopeField.Environment))
                            .Where(variable => variable.Scope[ScopeField.Environment] != null)
                            .SelectMany(variable => variable.Scope[ScopeField.Environment], (variable, environment) => environment)
                            )
                    })
                    .Where(a => a.environments.Contains(env.Id))
                    .Select(a => a.variableSet));

            // Mirrors the environment edge using the Machine scope field. The lambda parameter
            // named environment holds machine ids here.
            Relationship<Machine, VariableSet>(RelationshipIdentifier.VariableSetToMachine,
                (machine, query) => query.Where("[JSON] like @mId").Parameter("mId", "%" + machine.Id + "%"),
                (machine, variableSets) => variableSets
                    .Select(variableSet => new
                    {
                        variableSet,
                        machines = new ReferenceCollection(variableSet.Variables
                            .Where(variable => variable.Scope.ContainsKey(ScopeField.Machine))
                            .Where(variable => variable.Scope[ScopeField.Machine] != null)
                            .SelectMany(variable => variable.Scope[ScopeField.Machine], (variable, environment) => environment)
                            )
                    })
                    .Where(a => a.machines.Contains(machine.Id))
                    .Select(a => a.variableSet));

            // Like the deployment edges, this one follows an id held by the looked-up document
            // itself, here its VariableSetId, to the matching variable set row. The next edge does
            // the same with the project's VariableSetId.
            Relationship<LibraryVariableSet, VariableSet>(RelationshipIdentifier.VariableSetToLibrary,
                (libraryVariableSet, query) => query.Where("[Id] = @docId").Parameter("docId", libraryVariableSet.VariableSetId));

            Relationship<Project, VariableSet>(RelationshipIdentifier.VariableSetToProject,
                (proj, query) => query.Where("[Id] = @docId").Parameter("docId", proj.VariableSetId));

            // Equality on the release's ChannelId column.
            Relationship<Channel, Release>(RelationshipIdentifier.ReleaseToChannel,
                (channel, query) => query.Where("ChannelId = @channelId").Parameter("channelId", channel.Id));

            // Collects every action's Channels across all steps into a HashSet. Matching therefore
            // uses the set's default string comparison, which is exact and case-sensitive. Actions
            // with an empty Channels list contribute nothing.
            Relationship<Channel, DeploymentProcess>(RelationshipIdentifier.DeploymentProcessToChannel,
                (channel, query) => query.Where("[JSON] like @channelId").Parameter("channelId", "%" + channel.Id + "%"),
                (channel, deploymentProcesses) => deploymentProcesses
                    .Select(deploymentProcess => new
                    {
                        deploymentProcess,
                        channels = new HashSet<string>(
                            deploymentProcess.Steps.SelectMany(step => step.Actions, (step, action) => new
                                {
                                    step,
                                    action
                                })
                                .SelectMany(a => a.action.Channels, (a, channelRestriction) => channelRestriction)
                            )

                    })
                    .Where(a => a.channels.Contains(channel.Id))
                    .Select(a => a.deploymentProcess));

            // Same scope guarding as the environment and machine variable edges, but with the
            // Channel scope field and a HashSet for the membership test.
            Relationship<Channel, VariableSet>(RelationshipIdentifier.VariableSetToChannel,
                (channel, query) => query.Where("[JSON] like @channelId").Parameter("channelId", "%" + channel.Id + "%"),
                (channel, variableSets) => variableSets
                    .Select(variableSet => new
                    {
                        variableSet,
                        channels = new HashSet<string>(variableSet.Variables
                            .Where(variable => variable.Scope.ContainsKey(ScopeField.Channel))
                            .Where(variable => variable.Scope[ScopeField.Channel] != null)
                            .SelectMany(variable => variable.Scope[ScopeField.Channel], (variable, channelScope) => channelScope)
                            )

                    })
                    .Where(a => a.channels.Contains(channel.Id))
                    .Select(a => a.variableSet));

            // The parameter named deploy is a Release. Its ProjectVariableSetSnapshotId, and on
            // the next edge its ProjectDeploymentProcessSnapshotId, pick out the snapshot rows by
            // Id.
            Relationship<Release, VariableSet>(RelationshipIdentifier.ReleaseToVariableSet,
                (deploy, query) => query.Where("[Id] = @variableSetSnapshotId").Parameter("variableSetSnapshotId", deploy.ProjectVariableSetSnapshotId));

            Relationship<Release, DeploymentProcess>(RelationshipIdentifier.ReleaseToDeploymentProcess,
                (deploy, query) => query.Where("[Id] = @deploymentProcessId").Parameter("deploymentProcessId", deploy.ProjectDeploymentProcessSnapshotId));

        }

        /// <summary>
        /// Wraps the two delegates in a RelationshipBuilder and appends it. The TCascade constraint
        /// is what lets FindUsages read Id and Name from each hit. Leaving refine null means every
        /// row the query returns is reported.
        /// </summary>
        void Relationship<TDeleted, TCascade>(RelationshipIdentifier identifier, Func<TDeleted, IQueryBuilder<TCascade>, IQueryBuilder<TCascade>> query, Func<TDeleted, IEnumerable<TCascade>, IEnumerable<TCascade>> refine = null)
            where TCascade : class, IDocument
        {
            relationships.Add(new RelationshipBuilder<TDeleted, TCascade>(identifier, query, refine));
        }

        /// <summary>
        /// Returns a new list on every call, empty when no registered edge applies to the
        /// document's runtime type. Matching uses document.GetType(), so a null document throws
        /// before any query runs. A subclass of a registered type also picks up that type's edges.
        /// All queries use the caller's transaction, so the result reflects what that transaction
        /// can see.
        /// </summary>
        public List<ReferencingDocument> FindReferences<TDocument>(IRelationalTransaction transaction, TDocument document)
        {
            var usages = new List<ReferencingDocument>();

            foreach (var relationship in relationships)
            {
                // FollowsFrom must pass before FindUsages runs, because the cast to TDeleted
                // inside FindUsages depends on it.
                if (relationship.FollowsFrom(document.GetType()))
                    relationship.FindUsages(transaction, document, usages);
            }

            return usages;
        }

        /// <summary>
        /// Lets one list hold builders with different generic arguments and call them through
        /// object and Type.
        /// </summary>
        interface IRelationshipFollower
        {
            bool FollowsFrom(Type candidate);
            void FindUsages(IRelationalTransaction transaction, object from, List<ReferencingDocument> referencingDocuments);
        }

        /// <summary>
        /// One registered edge. It holds no state beyond the three constructor values, so the same
        /// instance serves every lookup.
        /// </summary>
        class RelationshipBuilder<TDeleted, TCascade> : IRelationshipFollower
            where TCascade : class, IDocument
        {
            readonly RelationshipIdentifier identifier;
            readonly Func<TDeleted, IQueryBuilder<TCascade>, IQueryBuilder<TCascade>> queryBuilder;
            readonly Func<TDeleted, IEnumerable<TCascade>, IEnumerable<TCascade>> refine;

            public RelationshipBuilder(RelationshipIdentifier identifier, Func<TDeleted, IQueryBuilder<TCascade>, IQueryBuilder<TCascade>> queryBuilder, Func<TDeleted, IEnumerable<TCascade>, IEnumerable<TCascade>> refine)
            {
                this.identifier = identifier;
                this.queryBuilder = queryBuilder;
                this.refine = refine;
            }

            /// <summary>
            /// True when the candidate is TDeleted or derives from or implements it. For example,
            /// any IDocument implementation passes for the artifact edge declared on IDocument.
            /// </summary>
            public bool FollowsFrom(Type candidate)
            {
                return typeof(TDeleted).IsAssignableFrom(candidate);
            }

            /// <summary>
            /// Gets a fresh query from the transaction and lets the filter delegate add its
            /// condition. It then streams the rows and, when refine is set, passes them through it
            /// together with the looked-up document. Finally it appends one ReferencingDocument per
            /// remaining row.
            /// </summary>
            public void FindUsages(IRelationalTransaction transaction, object from, List<ReferencingDocument> referencingDocuments)
            {
                // The cast succeeds because FindReferences only calls this after FollowsFrom
                // accepted the object's type.
                var query = queryBuilder((TDeleted)from, transaction.Query<TCascade>());
                IEnumerable<TCascade> refined;
                if (refine != null)
                {
                    // refine receives the streamed sequence together with the looked-up document
                    // and returns the subset to report.
                    refined = refine((TDeleted)from, query.Stream());
                }
                else
                {
                    refined = query.Stream();
                }

                // Each row is added as it is enumerated. A document reached by several edges
                // therefore appears once per edge, each entry with its own Relationship value.
                foreach (var target in refined)
                {
                    referencingDocuments.Add(new ReferencingDocument
                    {
                        DocumentId = target.Id,
                        DocumentName = target.Name,
                        Document = target,
                        Relationship = identifier,
                    });
                }

            }
        }
    }
}
