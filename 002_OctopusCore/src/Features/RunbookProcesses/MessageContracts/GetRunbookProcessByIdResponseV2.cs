/*
 * Response carrying a single runbook process in the V2 resource shape, whose steps are ordered
 * process elements. Like its request, it is marked experimental.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

/// <summary>
/// Represents a response for GetRunbookProcessByIdV2
/// </summary>
[MessageContract]
[Experimental]
public class GetRunbookProcessByIdResponseV2
{
    protected GetRunbookProcessByIdResponseV2() { }

    /// <summary>
    /// The resource's Version was set through its own constructor when it was mapped.
    /// </summary>
    public GetRunbookProcessByIdResponseV2(RunbookProcessV2Resource runbookProcess)
    {
        RunbookProcess = runbookProcess;
    }

    [Required]
    public RunbookProcessV2Resource RunbookProcess { get; set; }
}
