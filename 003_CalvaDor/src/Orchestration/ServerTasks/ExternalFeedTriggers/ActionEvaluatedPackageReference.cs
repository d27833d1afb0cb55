/*
 * Pairs a deployment action's package with its package ID and feed after variable evaluation.
 */
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

public record ActionEvaluatedPackageReference(DeploymentActionPackage DeploymentActionPackage,
    EvaluatedPackageReference EvaluatedPackageReference);
