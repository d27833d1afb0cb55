namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// How release numbers are made: from a template, or from the version of a donor package; the step id form is kept for older clients.
/// </summary>
public class VersioningStrategyResource
{
    public string? Template { get; set; }

    public DeploymentActionPackageResource? DonorPackage { get; set; }

    public string? LegacyDonorPackageStepId { get; set; }
}
