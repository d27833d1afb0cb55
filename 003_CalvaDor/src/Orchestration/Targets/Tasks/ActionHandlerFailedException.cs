using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;

namespace CalvaDor.Orchestration.Targets.Tasks
{
    public class ActionHandlerFailedException : ActivityFailedException
    {
        public ActionHandlerFailedException(string message, ExecutionsActionResult result) : base(message)
        {
            Result = result;
        }

        public ExecutionsActionResult Result { get; }
    }

    public static class ActionHandlerFailedExceptionExtensionMethods
    {
        public static bool TentacleDoesntActuallyKnowTheExitCodeOfTheScript(this ActionHandlerFailedException actionHandlerFailedException)
        {
            // Both -46 and -45 count as an exit code the tentacle does not know. Any other code,
            // including 0, returns false.
            return actionHandlerFailedException.Result.ExitCode switch
            {
                // Tentacle returns -46 if the Tentacle does not know the script exit code, which is normal.
                // If SSH connection is used, we treat the exit code -46 as a success. Otherwise, the action is failed.
                // Tentacle server performing Step1 of transaction based scripts
                // Tentacle server running an async script
                -46 or -45 => true,
                _ => false
            };
        }
    }
}
