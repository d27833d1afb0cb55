/*
 * Response carrying the sorted permission export rows.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserPermissions.MessageContracts;

[MessageContract]
public class ExportUserPermissionsResponse
{
    protected ExportUserPermissionsResponse()
    {
    }

    public ExportUserPermissionsResponse(ICollection<PermissionExport> permissions)
    {
        Permissions = permissions;
    }

    /// <summary>
    /// The null! only silences the nullable warning; the property stays null until the constructor
    /// or setter assigns it.
    /// </summary>
    [Required] public ICollection<PermissionExport> Permissions { get; set; } = null!;
}
