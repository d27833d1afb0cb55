/*
 * Chooses the controller that executes a planned step. It maps the step's StepId to a controller
 * class name and then looks that name up in an Autofac keyed index of IPlannedStepController
 * registrations.
 */
using System;
using Autofac.Features.Indexed;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    internal class FROZEN_PlannedStepControllerFactory : IFROZEN_PlannedStepControllerFactory
    {
        private readonly IIndex<string, IPlannedStepController> plannedStepControllerIndex;

        public FROZEN_PlannedStepControllerFactory(
            IIndex<string, IPlannedStepController> plannedStepControllerIndex)
        {
            this.plannedStepControllerIndex = plannedStepControllerIndex;
        }

        public IPlannedStepController GetFor(PlannedStep step)
        {
            // A null or empty StepId is rejected before any lookup.
            if (step.StepId.IsNullOrEmpty()) throw new ArgumentException("Step must have a StepId");
            var controllerClassName = ControllerName(step.StepId);
            return plannedStepControllerIndex[controllerClassName];
        }

        /// <summary>
        /// Keys come from nameof, so the index must be keyed by these class names. For example,
        /// "Octopus.DiscoverTargets" resolves to "DeploymentTargetDiscoveryController", and any
        /// unlisted id falls back to FROZEN_ProcessStepController.
        /// </summary>
        string ControllerName(string stepId) => stepId switch
        {
            "Octopus.AcquirePackages" => nameof(AcquirePackagesStepController),
            "Octopus.RetentionProcessing" => nameof(FROZEN_ApplyRetentionStepController),
            "Octopus.OfflineDropArtifacts" => nameof(CollectOfflineDropsAsArtifactsStepController),
            "Octopus.DiscoverTargets" => nameof(DeploymentTargetDiscoveryController),
            "Octopus.ReleasePackageLocks" => nameof(ReleasePackageLocksStepController),
            "Octopus.ReleaseWorker" => nameof(ReleaseWorkersStepController),
            _ => nameof(FROZEN_ProcessStepController)
        };
    }
}
