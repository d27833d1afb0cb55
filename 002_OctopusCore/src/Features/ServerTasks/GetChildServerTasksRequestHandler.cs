/*
 * Lists the direct children of a server task by querying every task whose ParentServerTaskId
 * equals the requested id. Each child is mapped to a summary with its id, description, state name,
 * warning flag and error message. A parent with no children yields an empty list.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDorTask = Octopus.Core.Model.ServerTasks.ServerTask;

namespace Octopus.Core.Features.ServerTasks
{
    public class GetChildServerTasksRequestHandler : IHandleRequest<GetChildServerTasksRequest, GetChildServerTasksResponse>
    {
        private readonly IOctopusQueryExecutor queryExecutor;

        public GetChildServerTasksRequestHandler(IOctopusQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public async Task<GetChildServerTasksResponse> Handle(GetChildServerTasksRequest request, CancellationToken cancellationToken)
        {
            // The id is captured in a local so the query expression compares against a plain
            // value.
            var parentId = request.ParentServerTaskId;
            var childTasks = await queryExecutor
                .Query<CalvaDorTask>()
                .Where(t => t.ParentServerTaskId == parentId)
                .ToListAsync(cancellationToken);

            return new GetChildServerTasksResponse(childTasks
                .Select(t => new ChildServerTaskSummary(t.Id, t.Description, t.State.ToString(), t.HasWarningsOrErrors)
                {
                    ErrorMessage = t.ErrorMessage
                })
                .ToList());
        }
    }
}
