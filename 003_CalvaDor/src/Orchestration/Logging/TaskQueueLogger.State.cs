// The rest of the project's TaskQueueLogger (its state), written from TaskQueueLogger.cs, the only file that uses it.
using Serilog;

namespace CalvaDor.Orchestration.Logging
{
    public partial class TaskQueueLogger
    {
        /// <summary>
        /// When this variable reads as true, the task queue's Verbose and Debug events are written at
        /// Information, so they show without lowering the whole server's log level.
        /// </summary>
        public const string TaskQueueLogLevelEnvironmentVariable = "OCTOPUS__Logging__Context__TaskQueue__LiftToInformation";

        readonly ILogger innerLogger;
        readonly bool isEnabled;
    }
}
