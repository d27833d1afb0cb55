/*
 * Creates the planned package acquisition step for a named block, with the start trigger and the
 * condition that govern when it runs.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.PackageAcquisition;

public interface IPackageAcquisitionStepFactory
{
    PlannedStep CreatePackageAcquisitionStep(string blockName, string name, ExecutionStepStartTrigger trigger, ExecutionStepCondition condition);
}
