/*
 * Resolves the planned step controller for a step by mapping its step id to a controller name,
 * then looking that name up in a keyed Autofac index. Only the offline drop artifacts step maps to
 * a name, and only while the common offline drop feature toggle is disabled. Every other id yields
 * null, which GetFor turns into an exception.
 */
using System;
using Autofac.Features.Indexed;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    internal class PlannedStepControllerFactory : IPlannedStepControllerFactory
    {
        readonly IIndex<string, IPlannedStepController> plannedStepControllerIndex;
        readonly UseCommonOfflineDropFeatureToggle      useCommonOfflineDropFeatureToggle;

        public PlannedStepControllerFactory(IIndex<string, IPlannedStepController> plannedStepControllerIndex,
                                            UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle)
        {
            this.plannedStepControllerIndex           = plannedStepControllerIndex;
            this.useCommonOfflineDropFeatureToggle = useCommonOfflineDropFeatureToggle;
        }

        public IPlannedStepController GetFor(PlannedStep step)
        {
            // A null or empty StepId is rejected before any mapping is tried.
            if (step.StepId.IsNullOrEmpty())
                throw new ArgumentException("Step must have a StepId");

            var controllerName = ControllerName(step.StepId, useCommonOfflineDropFeatureToggle);

            if (controllerName is null)
                throw new ArgumentException($"Unsupported step with id {step.StepId}");

            return plannedStepControllerIndex[controllerName];
        }

        /// <summary>
        /// Example: "Octopus.OfflineDropArtifacts" with the toggle off gives the frozen controller
        /// name, and with the toggle on gives null. The toggle is awaited synchronously through
        /// AsSync.
        /// </summary>
        public static string? ControllerName(string stepId, UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle)
        {
            string? controllerNameForStepId = null;
            if (stepId is "Octopus.OfflineDropArtifacts" &&
                !useCommonOfflineDropFeatureToggle.IsEnabled().AsSync())
            {
                controllerNameForStepId = "FROZEN_CollectOfflineDropsAsArtifactsStepController";
            }

            return controllerNameForStepId;
        }
    }
}
