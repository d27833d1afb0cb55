/*
 * Declares a factory that returns the IPlannedStepController used to run a given PlannedStep.
 */
using Octopus.Core.Configuration;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public interface IFROZEN_PlannedStepControllerFactory
    {
        IPlannedStepController GetFor(PlannedStep step);
    }
}
