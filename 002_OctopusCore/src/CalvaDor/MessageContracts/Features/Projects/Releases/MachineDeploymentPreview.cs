using Octopus.Core.Model.Machines;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// A deployment target a previewed step would run on, with its last known health and whether it has
/// the latest Calamari.
/// </summary>
public class MachineDeploymentPreview
{
    public string Id { get; set; } = default!;

    public string Name { get; set; } = default!;

    public bool HasLatestCalamari { get; set; }

    public MachineStatus? HealthStatus { get; set; }
}
