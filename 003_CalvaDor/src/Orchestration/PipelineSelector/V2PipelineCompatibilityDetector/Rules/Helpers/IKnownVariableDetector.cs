/*
 * Tells whether a variable name, exactly as written in the manifest, is known for the given
 * deployment actions.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public interface IKnownVariableDetector
{
    bool IsKnownVariable(string variableNameAsSeenInManifest, IReadOnlyCollection<DeploymentAction> action);
}
