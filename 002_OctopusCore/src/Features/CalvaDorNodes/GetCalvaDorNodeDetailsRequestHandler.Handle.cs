using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.CalvaDorNodes;

public partial class GetCalvaDorNodeDetailsRequestHandler
{
    /// <summary>
    /// The node's running tasks are the queued and executing tasks assigned to it. They are counted
    /// with all permissions, so tasks in spaces the caller cannot see still count toward the node's
    /// load.
    /// </summary>
    public async Task<GetCalvaDorNodeDetailsResponse> Handle(GetCalvaDorNodeDetailsRequest request, CancellationToken cancellationToken)
    {
        var runningTasks = await serverTasksDocumentStore
            .AsUserWithAllPermissions("A node's load counts its tasks in every space")
            .Query()
            .Where(t => t.ServerNodeId == request.Id && (t.State == ServerTaskState.Executing || t.State == ServerTaskState.Queued))
            .CountAsync(cancellationToken);

        return new GetCalvaDorNodeDetailsResponse(new CalvaDorNodeDetailsResource(request.Id, runningTasks));
    }
}
