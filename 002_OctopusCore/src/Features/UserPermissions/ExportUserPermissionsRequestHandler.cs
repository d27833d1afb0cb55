/*
 * Returns a user's permissions as flat export rows, sorted by the text form of each permission.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.UserPermissions.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.UserPermissions;

public class ExportUserPermissionsRequestHandler : IHandleRequest<ExportUserPermissionsRequest, ExportUserPermissionsResponse>
{
    readonly IUserPermissionService userPermissionService;

    public ExportUserPermissionsRequestHandler(IUserPermissionService userPermissionService)
    {
        this.userPermissionService = userPermissionService;
    }

    public async Task<ExportUserPermissionsResponse> Handle(ExportUserPermissionsRequest request, CancellationToken cancellationToken)
    {
        // Awaiting a completed task lets the method keep its async signature while the service
        // call below is synchronous.
        await Task.CompletedTask;

        // Permission is already a string on each row, so the sort is by text; ToList gives the
        // ICollection the response needs.
        var permissions = userPermissionService.GetUserPermissionsExport(request.Id).OrderBy(p => p.Permission).ToList();

        return new ExportUserPermissionsResponse(permissions);
    }
}
