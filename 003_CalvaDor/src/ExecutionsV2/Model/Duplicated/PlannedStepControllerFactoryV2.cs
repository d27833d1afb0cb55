/*
 * Maps a planned step to its V2 controller by its StepId. A null or empty id throws
 * ArgumentException, the two package step ids each get a new controller, and any other id yields
 * null.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.ExecutionsV2.Model.Duplicated
{
    class PlannedStepControllerFactoryV2 : IPlannedStepControllerFactoryV2
    {
        public IPlannedStepControllerV2 GetFor(PlannedStep step)
        {
            if (step.StepId.IsNullOrEmpty())
                throw new System.ArgumentException("Step must have a StepId");

            return ControllerName(step.StepId);
        }

        static IPlannedStepControllerV2 ControllerName(string stepId)
        {
            // Matching is exact and case-sensitive, and a new controller is created on each call
            // rather than cached.
            return stepId switch
            {
                "Octopus.AcquirePackages" => new AcquirePackagesStepControllerV2(),
                "Octopus.ReleasePackageLocks" => new ReleasePackageLocksStepControllerV2(),
                _ => null
            };
        }
    }
}
