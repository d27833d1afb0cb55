namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

/// <summary>
/// The step controller that releases the package and git resource locks taken during acquisition;
/// it is run through the planned-step Execute alone.
/// </summary>
public interface IReleasePackageLocksStepController : IPlannedStepController
{
}
