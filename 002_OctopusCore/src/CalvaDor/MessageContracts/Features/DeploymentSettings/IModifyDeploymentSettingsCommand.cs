using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// What the database and Git forms of a deployment settings change have in common.
/// </summary>
public interface IModifyDeploymentSettingsCommand
{
    SpaceId SpaceId { get; }

    ProjectId ProjectId { get; }

    VersioningStrategyResource? VersioningStrategy { get; }

    DeploymentConnectivityPolicy ConnectivityPolicy { get; }

    string? DeploymentChangesTemplate { get; }

    string? ReleaseNotesTemplate { get; }

    GuidedFailureMode DefaultGuidedFailureMode { get; }

    bool DefaultToSkipIfAlreadyInstalled { get; }

    bool ForcePackageDownload { get; }

    bool FailTargetDiscovery { get; }
}
