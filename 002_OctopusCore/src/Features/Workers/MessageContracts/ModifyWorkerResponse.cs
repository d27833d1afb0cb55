/*
 * Reply to ModifyWorkerCommand that carries the worker's resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Workers.MessageContracts;

[MessageContract]
public class ModifyWorkerResponse
{
    protected ModifyWorkerResponse()
    {
    }

    public ModifyWorkerResponse(WorkerResource resource)
    {
        Resource = resource;
    }

    [Required] public WorkerResource Resource { get; set; }
}
