/*
 * Declares, for a static deployment environment, which other kinds of stored document refer to it,
 * and how to find each kind given the environment. Most relationships are LINQ predicates over a
 * typed query that compare against the environment id converted to a DeploymentEnvironmentId.
 * Others run raw SQL against the serialized JSON column, either with a LIKE text match or with
 * OPENJSON to walk nested arrays. Some SQL results are then filtered again in memory. All
 * registrations are chained on the value each Add call returns, and
 * ProjectTriggerContainsEnvironment supplies the in-memory check for scheduled triggers.
 */
#nullable enable
using System.Linq;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Insights;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    /// <summary>
    /// Relationship contributor for StaticDeploymentEnvironment: it only registers lookups and
    /// holds no state, so the registration calls in ContributeRelationships are its whole
    /// behaviour.
    /// </summary>
    public class StaticDeploymentEnvironmentRelationships : IContributeRelationships
    {
        /// <summary>
        /// Each registration pairs a RelationshipIdentifier with either a query predicate, a SQL
        /// builder (optionally followed by an in-memory filter), or a related-document-table lookup
        /// whose extra predicate drops frozen processes. The SQL builders interpolate the id into
        /// the query text; the InsightsReport query expands EnvironmentGroups and then each group's
        /// Environments array, so a report matches when any group lists the id, and the
        /// DeploymentFreeze query unions freezes that name the id under ProjectEnvironmentScope or
        /// under a TenantProjectEnvironmentScope entry's EnvironmentId.
        /// </summary>
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // The LIKE only finds triggers whose JSON text contains the id anywhere, so the second
            // lambda re-checks each candidate's action and keeps only those that really target
            // this environment. The later ProjectTriggerToStaticEnvironment registration uses the
            // same SQL with no such filter, so it keeps every text match.
            relationships.AddRelationshipFromSql<StaticDeploymentEnvironment, ProjectTrigger>(RelationshipIdentifier.ScheduledTriggerToStaticEnvironment,
                    env => $"SELECT * FROM [dbo].[ProjectTrigger] WHERE [JSON] LIKE {env.Id.ToLikeParameter()}",
                    (env, projectTriggers) => projectTriggers.Where(t => ProjectTriggerContainsEnvironment(t, env)))

                .AddRelationship<StaticDeploymentEnvironment, DashboardConfiguration>(RelationshipIdentifier.DashboardConfigurationToStaticEnvironment,
                    (env, query) => query.Where(d => d.IncludedEnvironmentIds.Contains(env.Id.ToDeploymentEnvironmentId())))
                .AddRelationship<StaticDeploymentEnvironment, Deployment, DeploymentId>(RelationshipIdentifier.DeploymentToStaticEnvironment,
                    (env, query) => query.Where(d => d.EnvironmentId == env.Id.ToDeploymentEnvironmentId()))

                .AddRelationshipsUsingRelatedDocumentTable<StaticDeploymentEnvironment, DeploymentProcess, DeploymentProcessIdentifier>(RelationshipIdentifier.DeploymentProcessToStaticEnvironment, (env, query) => query.Where(x => !x.IsFrozen))

                .AddRelationship<StaticDeploymentEnvironment, Interruption>(RelationshipIdentifier.InterruptionToStaticEnvironment,
                    (env, query) => query.Where(i => i.EnvironmentId == env.Id.ToDeploymentEnvironmentId()))
                .AddRelationship<StaticDeploymentEnvironment, DeploymentTarget>(RelationshipIdentifier.DeploymentTargetToStaticEnvironment,
                    (env, query) => query.Where(t => t.EnvironmentIds.Contains(env.Id.ToDeploymentEnvironmentId())))

                .AddRelationship<StaticDeploymentEnvironment, SpaceAccount>(RelationshipIdentifier.AccountToStaticEnvironment,
                    (env, query) => query.Where(a => a.EnvironmentIds.Contains(env.Id.ToDeploymentEnvironmentId())))

                .AddRelationshipFromSql<StaticDeploymentEnvironment, Lifecycle>(RelationshipIdentifier.LifecycleToStaticEnvironment,
                    env => $"SELECT * FROM [dbo].[Lifecycle] WHERE [JSON] LIKE {env.Id.ToLikeParameter()}",
                    (env, lifecycles) =>
                        lifecycles.Select(lifecycle => new
                        {
                            lifecycle,
                            environments = new ReferenceCollection<DeploymentEnvironmentId>(lifecycle.Phases.SelectMany(phase => phase.AutomaticDeploymentTargets.Concat(phase.OptionalDeploymentTargets), (phase, e) => e))
                        })
                            .Where(a => a.environments.Contains(env.Id.ToDeploymentEnvironmentId()))
                            .Select(a => a.lifecycle))

                .AddRelationship<StaticDeploymentEnvironment, ScopedUserRole>(RelationshipIdentifier.ScopedUserRoleToStaticEnvironment,
                    (env, query) => query.Where(scopedUserRole => scopedUserRole.DeploymentEnvironmentsInScope.Any(r => r.DeploymentEnvironmentId == env.Id.ToDeploymentEnvironmentId())))
                .AddRelationship<StaticDeploymentEnvironment, VariableSet, VariableSetIdentifier>(RelationshipIdentifier.VariableSetToStaticEnvironment,
                    (env, query) => query.Where(v => v.RelatedDocumentIds.Contains(env.Id) && !v.IsFrozen))

                .AddRelationshipFromSql<StaticDeploymentEnvironment, Project>(RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToStaticEnvironment,
                    environment =>
                    {
                        // The pattern includes the property name and both quotes, so it matches
                        // only an "EnvironmentId" property whose whole value is this id. For
                        // Environments-1 the text is "EnvironmentId":"Environments-1", and the
                        // closing quote keeps it from matching Environments-12.
                        var like = ("\"EnvironmentId\":\"" + environment.Id + "\"").ToLikeParameter();
                        // No in-memory filter follows, so any project whose JSON holds that
                        // property with this value anywhere is treated as related.
                        return $"SELECT * FROM [dbo].[Project] WHERE [JSON] LIKE {like}";
                    })

                .AddRelationship<StaticDeploymentEnvironment, Tenant>(RelationshipIdentifier.TenantToStaticEnvironment,
                    (env, query) => query.Where(t => t.ProjectEnvironments.Any(p => p.DeploymentEnvironmentIds.Contains(env.Id.ToDeploymentEnvironmentId()))))

                .AddRelationshipFromSql<StaticDeploymentEnvironment, ProjectTrigger>(RelationshipIdentifier.ProjectTriggerToStaticEnvironment,
                    env => $"SELECT * FROM [dbo].[ProjectTrigger] WHERE [JSON] LIKE {env.Id.ToLikeParameter()}")

                .AddRelationship<StaticDeploymentEnvironment, TenantVariable>(RelationshipIdentifier.TenantVariableToStaticEnvironment,
                    (env, query) => query.Where(t => t.VariableScopes.Any(vs => vs.EnvironmentId == env.Id.ToDeploymentEnvironmentId())))

                .AddRelationshipFromSql<StaticDeploymentEnvironment, Runbook, RunbookIdentifier>(RelationshipIdentifier.RunbookToStaticEnvironment,
                    environment => $"""
                                    SELECT * FROM [dbo].[Runbook]
                                    CROSS APPLY OPENJSON([JSON], '$.Environments') WITH (EnvironmentId nvarchar(max) '$') env
                                    WHERE env.EnvironmentId = {environment.Id}
                                    """)

                .AddRelationship<StaticDeploymentEnvironment, RunbookRun>(RelationshipIdentifier.RunbookRunToStaticEnvironment,
                    (env, query) => query.Where(r => r.EnvironmentId == env.Id.ToDeploymentEnvironmentId()))
                .AddRelationshipsUsingRelatedDocumentTable<StaticDeploymentEnvironment, RunbookProcess, RunbookProcessIdentifier>(RelationshipIdentifier.RunbookProcessToStaticEnvironment, (env, query) => query.Where(x => !x.IsFrozen))
                .AddRelationshipFromSql<StaticDeploymentEnvironment, InsightsReport, InsightsReportId>(RelationshipIdentifier.InsightsReportToStaticEnvironment,
                    env => $"""
                            SELECT * FROM InsightsReport
                            CROSS APPLY OPENJSON ([JSON], '$.EnvironmentGroups') WITH (Environments nvarchar(max) as json) eg
                            CROSS APPLY OPENJSON (eg.Environments, '$') WITH (EnvironmentId nvarchar(max) '$') e
                            WHERE e.EnvironmentId = {env.Id}
                            """)
                .AddRelationshipFromSql<StaticDeploymentEnvironment, DeploymentFreeze, DeploymentFreezeId>(RelationshipIdentifier.DeploymentFreezeToEnvironment,
                    environment => $"""
                                    SELECT * FROM DeploymentFreeze
                                    WHERE Id IN (
                                        SELECT
                                            df.Id
                                        FROM
                                            [dbo].[DeploymentFreeze] df
                                        CROSS APPLY
                                            OPENJSON(df.[JSON], '$.ProjectEnvironmentScope') AS projectEnvironmentScope
                                         CROSS APPLY
                                        		OPENJSON(projectEnvironmentScope.[Value]) AS environment
                                         WHERE environment.[value] = {environment.Id}
                                    )
                                    UNION
                                    SELECT * FROM dbo.DeploymentFreeze
                                    WHERE Id IN (
                                        SELECT
                                            df.Id
                                        FROM
                                            [dbo].[DeploymentFreeze] df
                                        CROSS APPLY
                                            OPENJSON(df.[JSON], '$.TenantProjectEnvironmentScope') AS TenantProjectEnvironmentScope
                                        WHERE
                                            JSON_VALUE(TenantProjectEnvironmentScope.[Value], '$.EnvironmentId') = {environment.Id}
                                    )
                                    """);
        }

        /// <summary>
        /// Decides whether a trigger's action names the environment; only three action types are
        /// inspected, and the result is used to narrow the LIKE matches from the scheduled-trigger
        /// SQL query.
        /// </summary>
        static bool ProjectTriggerContainsEnvironment(ProjectTrigger t, StaticDeploymentEnvironment env)
        {
            // Converted once here so that every case compares the same DeploymentEnvironmentId
            // value.
            var envId = env.Id.ToDeploymentEnvironmentId();
            switch (t.Action)
            {
                // A new-release deployment targets exactly one environment, so equality is the
                // whole test.
                case DeployNewReleaseAction a:
                    return envId == a.EnvironmentId;
                // A runbook action can run in several environments; any one matching is enough.
                case RunRunbookAction a:
                    return a.EnvironmentIds.Contains(envId);
                // Both ends count: the trigger relates to the environment whether it promotes from
                // it or deploys to it. For example, with source Dev and destination Test, both Dev
                // and Test return true.
                case DeployLatestReleaseAction a:
                    return envId == a.DestinationEnvironmentId || a.SourceEnvironmentIds.Contains(envId);
            }

            // Reached for any other action type and for a null action, because type patterns never
            // match null, so such triggers are dropped even though their JSON matched the LIKE.
            return false;
        }
    }
}
