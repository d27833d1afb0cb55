/*
 * Reports process and host details for the system info endpoint. Handle creates a SystemInfo, gets
 * the access checker for that type from the query executor, and asserts the caller may view it
 * before copying its values into the resource with a self link. The awaited completed task only
 * lets the method be async.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Model.Server;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus;

class GetServerSystemInfoRequestHandler : IHandleRequest<GetServerSystemInfoRequest, GetServerSystemInfoResponse>
{
    readonly IOctopusQueryExecutor queryExecutor;

    public GetServerSystemInfoRequestHandler(IOctopusQueryExecutor queryExecutor)
    {
        this.queryExecutor = queryExecutor;
    }

    public async Task<GetServerSystemInfoResponse> Handle(GetServerSystemInfoRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        var systemInfo = new SystemInfo();
        var accessChecker = queryExecutor.GetAccessChecker<SystemInfo>();
        // Runs before the resource is built, so if the assertion throws, none of the system values
        // reach the response.
        accessChecker.AssertCanView(systemInfo);

        var serverStatus = new SystemInfoResource
        {
            Id = systemInfo.Id,
            Version = systemInfo.Version,
            OSVersion = systemInfo.OSVersion,
            WorkingSetBytes = systemInfo.WorkingSetBytes,
            ClrVersion = systemInfo.ClrVersion,
            ThreadCount = systemInfo.ThreadCount,
            MinThreadPoolCount = systemInfo.MinThreadPoolCount,
            Uptime = systemInfo.Uptime,
            Links = LinkCollection.Self(Route.Api.ForSystem().ServerStatus.SystemInfo)
        };

        return new GetServerSystemInfoResponse(serverStatus);
    }
}
