using Octopus.Core.Configuration;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.PlannedSteps;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.LegacyDistributedTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.FeedHelpers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Intents;
using CalvaDor.Orchestration.ServerTasks.Deploy.Metrics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ReleaseVersions;
using CalvaDor.Orchestration.ServerTasks.Deploy.Variables.V2;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    /// <summary>
    /// Picks the controller that runs a given kind of planned step.
    /// </summary>
    public interface IFROZEN_PlannedStepControllerFactory
    {
        IPlannedStepController GetFor(PlannedStep step);
    }
}
