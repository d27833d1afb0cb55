/*
 * Requests flat CSV-row permission results for the listed environment IDs, and is paired with its
 * response type through the IRequest type arguments.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

[MessageContract]
public class GetDeploymentPermissionsReportCsvBffRequest(string[] environmentIds)
    : IRequest<GetDeploymentPermissionsReportCsvBffRequest, GetDeploymentPermissionsReportCsvBffResponse>
{
    [Required]
    public required string[] EnvironmentIds { get; set; } = environmentIds;
}
