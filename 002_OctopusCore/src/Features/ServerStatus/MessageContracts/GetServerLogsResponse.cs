/*
 * Response contract holding an array of activity log elements. The null! initializer only silences
 * the nullable warning, so after the protected constructor Logs stays null until it is assigned.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Contains a list of recent CalvaDor activity logs.")]
public class GetServerLogsResponse
{
    protected GetServerLogsResponse()
    {
    }

    public GetServerLogsResponse(ActivityLogElement[] logs)
    {
        Logs = logs;
    }

    [Required]
    public ActivityLogElement[] Logs { get; set; } = null!;
}
