using CalvaDor.Orchestration.Targets.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    /// <summary>
    /// Raised as an activity failure, so it fails the activity it occurs in.
    /// </summary>
    public class PlannedStepControllerNotFoundException : ActivityFailedException
    {
        public PlannedStepControllerNotFoundException(string message) : base(message)
        {
        }

        public PlannedStepControllerNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
