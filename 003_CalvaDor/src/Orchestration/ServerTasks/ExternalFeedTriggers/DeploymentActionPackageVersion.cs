/*
 * Names one package version for a given deployment action and package reference; arrays of these
 * are handed to the release creator.
 */
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

public record DeploymentActionPackageVersion(
    DeploymentActionIdOrName DeploymentAction,
    PackageReferenceIdOrName PackageReference,
    PackageVersion PackageVersion);
