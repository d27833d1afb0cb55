/*
 * Response from the database-path save, holding the process resource built after the update.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class ModifyRunbookProcessV2BffInDatabaseResponse : IResponse
{
    public ModifyRunbookProcessV2BffInDatabaseResponse(RunbookProcessResource resource) => Resource = resource;

    [Required]
    public RunbookProcessResource Resource { get; set; }
}
