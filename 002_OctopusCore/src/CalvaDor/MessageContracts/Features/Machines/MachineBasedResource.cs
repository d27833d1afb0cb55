using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;

namespace CalvaDor.MessageContracts.Features.Machines;

/// <summary>
/// What a deployment target and a worker share as the API shows them: name and state, the
/// endpoint that reaches the machine, its operating system and shell, and for a Tentacle its
/// thumbprint and address.
/// </summary>
public class MachineBasedResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string Slug { get; set; } = default!;

    public string? Thumbprint { get; set; }

    public string? Uri { get; set; }

    public bool IsDisabled { get; set; }

    public string? MachinePolicyId { get; set; }

    public MachineModelHealthStatus HealthStatus { get; set; }

    public bool HasLatestCalamari { get; set; }

    public string? StatusSummary { get; set; }

    public bool IsInProcess { get; set; }

    public EndpointResource Endpoint { get; set; } = default!;

    public string? OperatingSystem { get; set; }

    public string? ShellName { get; set; }

    public string? ShellVersion { get; set; }

    public string? Architecture { get; set; }
}
