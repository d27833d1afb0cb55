/*
 * View, edit and cancel checks for server tasks in a space, extending the ordinary view/edit
 * restriction with a path for tasks named BulkDeployment. For those tasks, the bulk deployment
 * record named in the task arguments is loaded and passed to BulkDeploymentRestriction, together
 * with TaskView, TaskEdit or TaskCancel. Other tasks defer to the base restriction. Listing goes
 * through a nested filter that wraps the base filter and supplies two things: a query expression
 * built from the principal's TaskView grants by project and limited to BulkDeployment tasks, and a
 * per-item check that splits the same way.
 */
using System;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.BulkDeployment;
using Octopus.Core.Model.Runbooks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.TinyTypes.Json;
using Octopus.Core.Security.Roles;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;

/// <summary>
/// Names TaskView, TaskEdit and TaskCancel, scoped by project, tenant and environment, as the
/// permissions this restriction covers.
/// </summary>
[ApplicableSpacePermissions(Permission.TaskView, Permission.TaskEdit, Permission.TaskCancel, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
public class SpaceBulkDeploymentServerTaskViewAndEditRestriction : SpaceServerTaskViewAndEditRestriction
{
    readonly RestrictionExpression restrictionExpression;
    readonly Model.ServerTasks.IServerTaskRegistrations serverTaskRegistrations;
    /// <summary>
    /// Supplies the stored copy of a task so CanUpdate can compare the old and new state.
    /// </summary>
    readonly UnmodifiedDataProvider<ServerTask, string> unmodifiedDataProvider;
    readonly IReadOnlyDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore;

    public SpaceBulkDeploymentServerTaskViewAndEditRestriction(RestrictionExpression restrictionExpression,
        ModelAuthorizer modelAuthorizer,
        Model.ServerTasks.IServerTaskRegistrations serverTaskRegistrations,
        UnmodifiedDataProvider<ServerTask, string> unmodifiedDataProvider,
        IDocumentStore<Tenant, string> tenantDocumentStore,
        IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        IReadOnlyDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore) :
        base(restrictionExpression, modelAuthorizer, serverTaskRegistrations, unmodifiedDataProvider, tenantDocumentStore, deploymentTargetDocumentStore)
    {
        this.restrictionExpression = restrictionExpression;
        this.serverTaskRegistrations = serverTaskRegistrations;
        this.unmodifiedDataProvider = unmodifiedDataProvider;
        this.bulkDeploymentDocumentStore = bulkDeploymentDocumentStore;

        // View needs TaskView and edit needs TaskEdit, while create and delete are unrestricted.
        // The scope values come from the task's ProjectId, EnvironmentId and TenantId.
        ConfigurePermissions(conventions => conventions
                .View(Permission.TaskView)
                .Edit(Permission.TaskEdit)
                .CreateIsUnrestricted()
                .DeleteIsUnrestricted(),
            scoping => scoping
                .Project(t => t.ProjectId)
                .Environment(t => t.EnvironmentId)
                .Tenant(t => t.TenantId)
        );
    }

    public override RestrictionResult CanUpdate(ServerTask model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        if (model.Name == "BulkDeployment")
        {
            var bulkDeploymentTaskArguments = (BulkDeploymentTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2;
            var bulkDeploymentId = bulkDeploymentTaskArguments.BulkDeploymentId;
            // Loaded as system runner; the permission decision is left to
            // BulkDeploymentRestriction below.
            var bulkDeployment = bulkDeploymentDocumentStore.AsSystemRunner().Get(new BulkDeploymentId(bulkDeploymentId));
            var original = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);
            // True only when the state changed and the new state is Cancelling or Canceled. For
            // example, Executing to Cancelling gives true and TaskCancel; Cancelling to Canceled
            // also gives true. Cancelling to Cancelling, or Executing to Success, gives false and
            // TaskEdit.
            var cancellationAttemptMade = model.State != original.State && (model.State == ServerTaskState.Cancelling || model.State == ServerTaskState.Canceled);
            return BulkDeploymentRestriction.GetRestrictionResultFor(
                bulkDeployment, principal, cancellationAttemptMade ? Permission.TaskCancel : Permission.TaskEdit);
        }

        // Non-bulk tasks keep the base edit rules.
        return base.CanUpdate(model, principal, queryExecutor);
    }

    /// <summary>
    /// Builds a fresh wrapper around the base filters on each access.
    /// </summary>
    public override IRestrictionFilter<ServerTask, ISpacePartitionPrincipal> CanViewFilters =>
        new BulkDeploymentServerTaskCanViewFilters(base.CanViewFilters, restrictionExpression, serverTaskRegistrations, bulkDeploymentDocumentStore);

    /// <summary>
    /// Filter used when listing tasks: it adds bulk-deployment handling around the base filter,
    /// both for query-level expressions and for per-item checks.
    /// </summary>
    class BulkDeploymentServerTaskCanViewFilters : ISpacePartitionRestrictionFilter<ServerTask>
    {
        readonly IRestrictionFilter<ServerTask, ISpacePartitionPrincipal> baseImplementation;
        readonly RestrictionExpression restrictionExpression;
        readonly Model.ServerTasks.IServerTaskRegistrations serverTaskRegistrations;
        readonly IReadOnlyDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore;

        public BulkDeploymentServerTaskCanViewFilters(
            IRestrictionFilter<ServerTask, ISpacePartitionPrincipal> baseImplementation,
            RestrictionExpression restrictionExpression,
            Model.ServerTasks.IServerTaskRegistrations serverTaskRegistrations,
            IReadOnlyDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore)
        {
            this.baseImplementation = baseImplementation;
            this.restrictionExpression = restrictionExpression;
            this.bulkDeploymentDocumentStore = bulkDeploymentDocumentStore;
            this.serverTaskRegistrations = serverTaskRegistrations;
        }

        public Expression<Func<ServerTask, bool>>? CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
        {
            // When the base filter yields no expression, this wrapper yields none either.
            if (this.baseImplementation.CreateExpressionFilterConditionFor(principal, queryFactory) == null)
                return null;
                
            // Only the third MatchType case draws grants, from principal.GetRestrictions for
            // TaskView; the other two cases give an empty grant list.
            var permissions = PermissionValidator.FromPermission(Permission.TaskView).MatchType<IEnumerable<RestrictedGrant>>(
                Enumerable.Empty<RestrictedGrant>,
                Enumerable.Empty<RestrictedGrant>,
                principal.GetRestrictions);

            // Scopes by ProjectId alone, unlike the project, environment and tenant scoping set in
            // the constructor.
            var scopes = new ScopesBuilder<ServerTask, string>()
                .Build(scoping => scoping
                    .Project(t => t.ProjectId));

            var filterExpression =
                this.restrictionExpression.GetRestrictingExpression(permissions, scopes.SingleValueScopes, scopes.MultiValueScopes);

            // The returned expression matches only tasks named BulkDeployment that also satisfy
            // the project-based grant expression.
            return filterExpression.CombineWithAnd(x => x.Name == "BulkDeployment");
        }

        public RestrictionResult ShouldInclude(ServerTask model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Same name test as CanUpdate; the matching record is judged against TaskView.
            if (model.Name == "BulkDeployment")
            {
                var bulkDeploymentTaskArguments = (BulkDeploymentTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(model).Item2;
                var bulkDeploymentId = bulkDeploymentTaskArguments.BulkDeploymentId;
                var bulkDeployment = bulkDeploymentDocumentStore.AsSystemRunner().Get(bulkDeploymentId.ToBulkDeploymentId());
                return BulkDeploymentRestriction.GetRestrictionResultFor(bulkDeployment, principal, Permission.TaskView);
            }

            // Tasks of any other name go to the wrapped base filter.
            return baseImplementation.ShouldInclude(model, principal, queryExecutor);
        }
    }
}
