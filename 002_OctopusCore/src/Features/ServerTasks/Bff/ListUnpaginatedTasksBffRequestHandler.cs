/*
 * Lists tasks for an experimental endpoint without paging. It maps the request into shared task
 * filters, then queries tasks newest queue time first, with ties broken by descending id. It reads
 * up to Take rows (100 by default), drops tasks the caller may not view, and builds task resources
 * for the remainder concurrently. The returned collection's total is the number of items actually
 * returned, not the number of matching tasks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.ServerTasks.Bff
{
    public class ListUnpaginatedTasksBffRequestHandler : IHandleRequest<ListUnpaginatedTasksBffRequest, ListUnpaginatedTasksBffResponse>
    {
        /// <summary>
        /// Row limit used when the request's Take is null.
        /// </summary>
        const int DefaultPageSize = 100;

        readonly IOctopusQueryExecutor queryExecutor;
        readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        readonly IAccessChecker<ServerTask> accessChecker;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public ListUnpaginatedTasksBffRequestHandler(
            IOctopusQueryExecutor queryExecutor,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IAccessChecker<ServerTask> accessChecker,
            ICanonicalTagNameMapper canonicalTagNameMapper
        )
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.queryExecutor = queryExecutor;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.accessChecker = accessChecker;
        }

        /// <summary>
        /// Filtering, ordering and the row limit run in the query. Permission checks and resource
        /// creation run in memory on the rows already read.
        /// </summary>
        public async Task<ListUnpaginatedTasksBffResponse> Handle(ListUnpaginatedTasksBffRequest bffRequest, CancellationToken cancellationToken)
        {
            // The request's filters are carried over into the shared task filters, single values
            // becoming one-element collections; Name, HasPendingInterruptions and
            // HasWarningsOrErrors are not passed on.
            var filters = new BffServerTasksFilters
            {
                SpaceId = bffRequest.SpaceId!,
                Ids = bffRequest.Ids,
                States = bffRequest.States,
                PartialName = bffRequest.PartialName!,
                Description = bffRequest.Description!,
                Node = bffRequest.Node!,
                Active = bffRequest.Active,
                Running = bffRequest.Running,
                FromStartDate = bffRequest.FromStartDate,
                ToStartDate = bffRequest.ToStartDate,
                FromCompletedDate = bffRequest.FromCompletedDate,
                ToCompletedDate = bffRequest.ToCompletedDate,
                FromQueueDate = bffRequest.FromQueueDate,
                ToQueueDate = bffRequest.ToQueueDate,
                Environments = bffRequest.Environment is null ? [] : [new DeploymentEnvironmentId(bffRequest.Environment)],
                Projects = bffRequest.Project is null ? [] : [new ProjectId(bffRequest.Project)],
                Tenants = bffRequest.Tenant is null ? [] : [new TenantId(bffRequest.Tenant)],
                Runbooks = bffRequest.Runbook is null ? [] : [bffRequest.Runbook]
            };

            // The filters may refer to interruptions and tenants, so those sources are unscoped.
            var interruptions = queryExecutor.WithoutScoping(null).Query<Interruption>();
            var tenants = queryExecutor.WithoutScoping(null).Query<Model.Tenants.Tenant>();

            // Skip is fixed at 0 and the page size is Take or 100, so only the first page is read.
            var serverTasks = await queryExecutor.Query<ServerTask>()
                .FilterBy(filters, canonicalTagNameMapper, interruptions, tenants)
                .OrderByDescending(t => t.QueueTime)
                .ThenByDescending(t => t.Id)
                .Take(bffRequest.Take ?? DefaultPageSize)
                .ToListAsync(cancellationToken);

            // The access check runs after Take, so fewer rows than requested may come back even
            // when more viewable tasks exist; for example, Take 100 with 30 hidden tasks returns
            // 70.
            var allowedTasks = serverTasks.Where(task => accessChecker.CanView(task).IsAllowed).ToArray();

            // Every Create call is started at once; Task.WhenAll returns results in the same order
            // as allowedTasks, keeping the descending queue-time order.
            var taskResources = await Task.WhenAll(allowedTasks.Select(task => taskResourceFromServerTaskCreator.Create(task, cancellationToken)));

            // The total passed is the returned length, so callers cannot tell from it whether more
            // matching tasks were cut off by the row limit.
            var tasks = new PaginatedCollection<TaskResource>(taskResources.Length, taskResources);

            return new ListUnpaginatedTasksBffResponse(tasks);
        }
    }
}
