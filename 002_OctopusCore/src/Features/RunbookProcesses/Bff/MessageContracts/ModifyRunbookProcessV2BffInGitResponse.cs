/*
 * Response from the git-path save, holding the process resource built after the update.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class ModifyRunbookProcessV2BffInGitResponse : IResponse
{
    public ModifyRunbookProcessV2BffInGitResponse(RunbookProcessResource resource) => Resource = resource;

    [Required]
    public RunbookProcessResource Resource { get; set; }
}
