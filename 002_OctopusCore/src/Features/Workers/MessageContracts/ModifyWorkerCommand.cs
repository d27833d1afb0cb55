/*
 * Command to change an existing worker in a space. Its constructor takes the space, worker id,
 * name, disabled flag, endpoint and worker pool ids. The machine policy and slug are optional and
 * are set separately.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.Workers.MessageContracts;

[MessageContract]
public class ModifyWorkerCommand : ICommand<ModifyWorkerCommand, ModifyWorkerResponse>, ISpaceScoped
{
    protected ModifyWorkerCommand()
    {
    }

    /// <summary>
    /// MachinePolicyId and Slug are not parameters here, so callers set them after construction
    /// when needed.
    /// </summary>
    public ModifyWorkerCommand(SpaceId spaceId, MachineId id, string name, bool isDisabled, EndpointResource endpoint, ReferenceCollection<WorkerPoolId> workerPoolIds)
    {
        SpaceId = spaceId;
        Id = id;
        Name = name;
        IsDisabled = isDisabled;
        Endpoint = endpoint;
        WorkerPoolIds = workerPoolIds;
    }

    [Required] public SpaceId SpaceId { get; set; }

    [Required] public MachineId Id { get; set; }

    /// <summary>
    /// The name is checked by MustBeAValidName, which is given the label "Display name" and the
    /// limit 200.
    /// </summary>
    [Required] [MustBeAValidName("Display name", 200)] public string Name { get; set; }

    [Required] public bool IsDisabled { get; set; }

    [Required] public EndpointResource Endpoint { get; set; }

    /// <summary>
    /// Pool ids are carried as a reference collection of typed WorkerPoolId values.
    /// </summary>
    [Required] public ReferenceCollection<WorkerPoolId> WorkerPoolIds { get; set; }

    /// <summary>
    /// A null machine policy id or slug simply means the command does not provide one.
    /// </summary>
    [Optional] public MachinePolicyId? MachinePolicyId { get; set; }

    [Optional] public string? Slug { get; set; }
}
