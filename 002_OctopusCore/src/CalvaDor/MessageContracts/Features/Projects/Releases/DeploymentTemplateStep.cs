namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// One action of a previewed deployment: its number and name, the target roles it runs on, the
/// targets that match them and those of them that are unavailable.
/// </summary>
public class DeploymentTemplateStep
{
    public string ActionId { get; set; } = default!;

    public string ActionName { get; set; } = default!;

    public string ActionNumber { get; set; } = default!;

    /// <summary>
    /// Kept for older clients; Machines supersedes it.
    /// </summary>
    public string[] MachineNames { get; set; } = [];

    public MachineDeploymentPreview[] Machines { get; set; } = [];

    public ReferenceDataItem[] UnavailableMachines { get; set; } = [];

    public bool CanBeSkipped { get; set; }

    public bool IsDisabled { get; set; }

    public bool HasNoApplicableMachines { get; set; }

    public string[] Roles { get; set; } = [];
}
