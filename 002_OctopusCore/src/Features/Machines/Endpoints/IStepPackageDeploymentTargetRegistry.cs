/*
 * Lists step-package deployment target providers and accepts new deployment target step packages.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.StepPackages;

namespace Octopus.Core.Features.Machines.Endpoints;

public interface IStepPackageDeploymentTargetRegistry
{
    IEnumerable<StepPackageDeploymentTargetTypeProvider> DeploymentTargets { get; }
    void Add(DeploymentTargetStepPackage stepPackage);
}
