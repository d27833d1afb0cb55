/*
 * Returns the planned-step controller to use for a given planned step.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IPlannedStepControllerFactory
{
    IPlannedStepController GetFor(PlannedStep step);
}
