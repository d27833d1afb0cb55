using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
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
    /// <summary>
    /// Lists tasks matching the request's filters in one bounded query and returns only those the
    /// caller may view. No paging cursor is offered, so the response holds at most one page.
    /// </summary>
    public class ListUnpaginatedTasksBffRequestHandler : IHandleRequest<ListUnpaginatedTasksBffRequest, ListUnpaginatedTasksBffResponse>
    {
        /// <summary>
        /// Used when the request gives no Take, so an unfiltered call returns at most 100 tasks
        /// rather than every task in the space.
        /// </summary>
        const int DefaultPageSize = 100;

        readonly IOctopusQueryExecutor queryExecutor;
        readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        readonly IAccessChecker<ServerTask> accessChecker;

        public ListUnpaginatedTasksBffRequestHandler(
            IOctopusQueryExecutor queryExecutor,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IAccessChecker<ServerTask> accessChecker
        )
        {
            this.queryExecutor = queryExecutor;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.accessChecker = accessChecker;
        }

        public async Task<ListUnpaginatedTasksBffResponse> Handle(ListUnpaginatedTasksBffRequest bffRequest, CancellationToken cancellationToken)
        {
            // Each date bound becomes a one-element array when present and an empty array when
            // absent, because the query takes bounds as collections and treats an empty one as no
            // bound.
            var fromStartDate = bffRequest.FromStartDate.HasValue ? new[] { bffRequest.FromStartDate.Value.ToInstantUtc() } : [];
            var toStartDate = bffRequest.ToStartDate.HasValue ? new[] { bffRequest.ToStartDate.Value.ToInstantUtc() } : [];
            var fromCompletedDate = bffRequest.FromCompletedDate.HasValue ? new[] { bffRequest.FromCompletedDate.Value.ToInstantUtc() } : [];
            var toCompletedDate = bffRequest.ToCompletedDate.HasValue ? new[] { bffRequest.ToCompletedDate.Value.ToInstantUtc() } : [];
            var fromQueueDate = bffRequest.FromQueueDate.HasValue ? new[] { bffRequest.FromQueueDate.Value.ToInstantUtc() } : [];
            var toQueueDate = bffRequest.ToQueueDate.HasValue ? new[] { bffRequest.ToQueueDate.Value.ToInstantUtc() } : [];

            // Skip is fixed at 0 and the page size is Take or 100, so only the first page is read.
            // Active and Running default to false when not given.
            var serverTasks = await queryExecutor.ExecuteServerTasksBySpaceDetailedQuery(bffRequest.Ids.ToArray(),
                                                                                          bffRequest.SpaceId.ToString(),
                                                                                          bffRequest.Active ?? false,
                                                                                          null,
                                                                                          null,
                                                                                          bffRequest.Description,
                                                                                          bffRequest.Node,
                                                                                          bffRequest.Runbook,
                                                                                          bffRequest.PartialName,
                                                                                          bffRequest.States.Select(v => v.ToEnum<ServerTaskState>())
                                                                                                   .ToArray(),
                                                                                          bffRequest.Running ?? false,
                                                                                          fromStartDate,
                                                                                          toStartDate,
                                                                                          fromCompletedDate,
                                                                                          toCompletedDate,
                                                                                          fromQueueDate,
                                                                                          toQueueDate,
                                                                                          Array.Empty<TenantId>(),
                                                                                          [],
                                                                                          bffRequest.Environment is null ? [] : [new DeploymentEnvironmentId(bffRequest.Environment)],
                                                                                          bffRequest.Project is null ? [] : [new ProjectId(bffRequest.Project)],
                                                                                          bffRequest.Tenant,
                                                                                          bffRequest.Take ?? DefaultPageSize,
                                                                                          0,
                                                                                          "Handle");

            // Access is checked after the query, so the result can hold fewer than Take tasks even
            // when more visible tasks exist.
            var allowedTasks = serverTasks.Where(task => accessChecker.CanView(task).IsAllowed).ToArray();

            // Resources are built concurrently, and Task.WhenAll keeps them in the same order as
            // allowedTasks.
            var taskResources = await Task.WhenAll(allowedTasks.Select(task => taskResourceFromServerTaskCreator.Create(task, true)));

            // The total is the count of returned, viewable tasks, not the number of matches in
            // storage, so it never exceeds the page size.
            var tasks = new PaginatedCollection<TaskResource>(taskResources.Length, taskResources);

            return new ListUnpaginatedTasksBffResponse(tasks);
        }
    }
}
