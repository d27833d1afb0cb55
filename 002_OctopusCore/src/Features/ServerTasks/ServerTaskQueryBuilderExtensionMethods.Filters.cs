/*
 * Builds the filter part of server task queries as a chain of Where clauses over IQueryable, so
 * nothing runs until the caller enumerates the result. Pending interruptions are checked through a
 * subquery that stays part of the task query. Tenant tags are first mapped to tag ids and then to
 * tenant ids by running the tenant query on the spot. The specific filters take single id strings
 * and convert them, while the BFF filters take lists of typed ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.ServerTasks
{
    /// <summary>
    /// The filter steps that FilterBy chains: the filters every task list shares, then either the
    /// single-value filters of the task API or the many-value filters of the BFF. A filter left
    /// unset (null or empty) does not narrow the query. Date ranges include both ends.
    /// </summary>
    public static partial class ServerTaskQueryBuilderExtensionMethods
    {
        /// <summary>
        /// Tasks not yet finished. Active=true keeps these four states, and Active=false keeps
        /// every other state.
        /// </summary>
        static readonly ServerTaskState[] ActiveStates =
        {
            ServerTaskState.New,
            ServerTaskState.Queued,
            ServerTaskState.Executing,
            ServerTaskState.Cancelling
        };

        /// <summary>
        /// A subset of ActiveStates. Running=true keeps only tasks that are executing or being
        /// cancelled.
        /// </summary>
        static readonly ServerTaskState[] RunningStates =
        {
            ServerTaskState.Executing,
            ServerTaskState.Cancelling
        };

        static IQueryable<ServerTask> ApplyCommonFilters(IQueryable<ServerTask> query,
            ServerTasksFilters filters,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IQueryable<Interruption> interruptionQuery,
            IQueryable<Tenant> tenantQuery)
        {
            if (filters.SpaceId != null)
            {
                // Each filter value is copied to a local first, so the expression captures that
                // value and not the filters object.
                var spaceId = filters.SpaceId;
                query = query.Where(t => t.SpaceId == spaceId);
            }

            if (!string.IsNullOrWhiteSpace(filters.PartialName))
            {
                var partialName = filters.PartialName;
                // A partial name matches any substring of the description, while Description below
                // must match it whole. Both can apply at once.
                query = query.Where(t => t.Description.Contains(partialName));
            }

            if (!string.IsNullOrWhiteSpace(filters.Description))
            {
                var description = filters.Description;
                query = query.Where(t => t.Description == description);
            }

            // Active and Running combine. For example, Active=false with Running=true leaves no
            // task, because every running state is also an active state.
            if (filters.Active.HasValue)
            {
                query = filters.Active.Value
                    ? query.Where(t => ActiveStates.Contains(t.State))
                    : query.Where(t => !ActiveStates.Contains(t.State));
            }

            if (filters.Running.HasValue)
            {
                query = filters.Running.Value
                    ? query.Where(t => RunningStates.Contains(t.State))
                    : query.Where(t => !RunningStates.Contains(t.State));
            }

            if (!string.IsNullOrWhiteSpace(filters.Node))
            {
                var node = filters.Node;
                query = query.Where(t => t.ServerNodeId == node);
            }

            if (filters.HasPendingInterruptions.HasValue)
            {
                // This subquery is not run here; it becomes part of the task query's condition.
                var pendingInterruptionTaskIds = interruptionQuery
                    .Where(i => i.Status == InterruptionStatus.Pending)
                    .Select(i => i.TaskId);

                query = filters.HasPendingInterruptions.Value
                    ? query.Where(t => pendingInterruptionTaskIds.Contains(t.Id))
                    : query.Where(t => !pendingInterruptionTaskIds.Contains(t.Id));
            }

            if (filters.HasWarningsOrErrors.HasValue)
            {
                var hasWarningsOrErrors = filters.HasWarningsOrErrors.Value;
                query = query.Where(t => t.HasWarningsOrErrors == hasWarningsOrErrors);
            }

            if (filters.FromCompletedDate.HasValue)
            {
                var from = filters.FromCompletedDate.Value;
                query = query.Where(t => t.CompletedTime >= from);
            }

            if (filters.ToCompletedDate.HasValue)
            {
                var to = filters.ToCompletedDate.Value;
                query = query.Where(t => t.CompletedTime <= to);
            }

            if (filters.FromQueueDate.HasValue)
            {
                var from = filters.FromQueueDate.Value;
                query = query.Where(t => t.QueueTime >= from);
            }

            if (filters.ToQueueDate.HasValue)
            {
                var to = filters.ToQueueDate.Value;
                query = query.Where(t => t.QueueTime <= to);
            }

            if (filters.FromStartDate.HasValue)
            {
                var from = filters.FromStartDate.Value;
                query = query.Where(t => t.StartTime >= from);
            }

            if (filters.ToStartDate.HasValue)
            {
                var to = filters.ToStartDate.Value;
                query = query.Where(t => t.StartTime <= to);
            }

            // Name is a list of exact task names, and an empty list is treated like null.
            if (filters.Name != null && filters.Name.Count > 0)
            {
                var names = filters.Name.ToArray();
                query = query.Where(t => names.Contains(t.Name));
            }

            if (filters.Ids != null && filters.Ids.Count > 0)
            {
                var ids = filters.Ids.ToArray();
                query = query.Where(t => ids.Contains(t.Id));
            }

            if (filters.States != null && filters.States.Count > 0)
            {
                // State names are matched without regard to case; a name that is no task state
                // matches no task.
                var states = filters.States
                    .Select(s => Enum.TryParse<ServerTaskState>(s, true, out var state) ? state : (ServerTaskState?)null)
                    .Where(s => s.HasValue)
                    .Select(s => s!.Value)
                    .ToArray();
                // Giving only unknown names, for example ['Bogus'], leaves states empty, and the
                // query then returns nothing rather than every task.
                query = query.Where(t => states.Contains(t.State));
            }

            if (!string.IsNullOrWhiteSpace(filters.Batch))
            {
                var batch = filters.Batch;
                query = query.Where(t => t.BatchId == batch);
            }

            return query;
        }

        /// <summary>
        /// Each value is a single id string, turned into its typed id before comparison. The tenant
        /// tag goes through the same tag filter as the BFF lists, wrapped in a one-element array.
        /// </summary>
        static IQueryable<ServerTask> ApplySpecificFilters(IQueryable<ServerTask> query,
            ServerTasksFilters filters,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IQueryable<Tenant> tenantQuery)
        {
            if (!string.IsNullOrWhiteSpace(filters.Environment))
            {
                var environmentId = filters.Environment.ToDeploymentEnvironmentId();
                query = query.Where(t => t.EnvironmentId == environmentId);
            }

            if (!string.IsNullOrWhiteSpace(filters.Project))
            {
                var projectId = filters.Project.ToProjectId();
                query = query.Where(t => t.ProjectId == projectId);
            }

            if (!string.IsNullOrWhiteSpace(filters.Tenant))
            {
                var tenantId = filters.Tenant.ToTenantId();
                query = query.Where(t => t.TenantId == tenantId);
            }

            if (!string.IsNullOrWhiteSpace(filters.TenantTag))
            {
                query = FilterByTenantTags(query, new[] { filters.TenantTag }, canonicalTagNameMapper, tenantQuery);
            }

            if (!string.IsNullOrWhiteSpace(filters.Runbook))
            {
                // The runbook is compared as the raw string, unlike the other ids here.
                var runbookId = filters.Runbook;
                query = query.Where(t => t.RunbookId == runbookId);
            }

            return query;
        }

        static IQueryable<ServerTask> ApplyBffSpecificFilters(IQueryable<ServerTask> query,
            BffServerTasksFilters filters,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IQueryable<Tenant> tenantQuery)
        {
            // The BFF lists already hold typed ids, so they are compared without conversion.
            if (filters.Environments != null && filters.Environments.Count > 0)
            {
                var environmentIds = filters.Environments.ToArray();
                query = query.Where(t => environmentIds.Contains(t.EnvironmentId!));
            }

            if (filters.Projects != null && filters.Projects.Count > 0)
            {
                var projectIds = filters.Projects.ToArray();
                query = query.Where(t => projectIds.Contains(t.ProjectId!));
            }

            if (filters.Tenants != null && filters.Tenants.Count > 0)
            {
                var tenantIds = filters.Tenants.ToArray();
                query = query.Where(t => tenantIds.Contains(t.TenantId!));
            }

            if (filters.TenantTags != null && filters.TenantTags.Count > 0)
            {
                query = FilterByTenantTags(query, filters.TenantTags, canonicalTagNameMapper, tenantQuery);
            }

            if (filters.Runbooks != null && filters.Runbooks.Count > 0)
            {
                var runbookIds = filters.Runbooks.ToArray();
                query = query.Where(t => runbookIds.Contains(t.RunbookId));
            }

            return query;
        }

        /// <summary>
        /// Keeps tasks of tenants that carry any of the given tags, named canonically ("Tag set/Tag").
        /// A name that matches no tag matches no tenant.
        /// </summary>
        static IQueryable<ServerTask> FilterByTenantTags(IQueryable<ServerTask> query,
            IEnumerable<string> canonicalTagNames,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IQueryable<Tenant> tenantQuery)
        {
            // Names the mapper cannot turn into a tag id drop out here. If none map, tagIds is
            // empty, no tenant matches, and so no task does either.
            var tagIds = canonicalTagNames
                .Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName)
                .Where(id => id != null)
                .Select(id => id!)
                .ToArray();

            // ToArray runs the tenant query at this point, so the task query gets the tenant ids
            // as a fixed list rather than a subquery. They are then converted to typed tenant ids.
            var taggedTenantIds = tenantQuery
                .Where(tenant => tenant.TenantTags.Any(tag => tagIds.Contains(tag.TagId)))
                .Select(tenant => tenant.Id)
                .ToArray()
                .Select(id => id.ToTenantId())
                .ToArray();

            return query.Where(t => taggedTenantIds.Contains(t.TenantId));
        }
    }
}
