/*
 * Carries one user's deploy permission outcome for one project and environment, with nullable
 * user, project and space details and an optional reason.
 */
#nullable enable
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.PlatformHub;

public record DeploymentPermissionsRecord(UserId UserId, string? Username, string? UserDisplayName, string? UserEmail, string EnvironmentName, string EnvironmentId, string ProjectName, string? ProjectLogo, string? ProjectId, bool CanDeploy, string? Reason, SpaceId? ProjectSpaceId, string? ProjectSpaceName, string? ProjectSlug);
