/*
 * Supplies timing settings for script execution, each read from an environment variable with a
 * fallback chosen at construction. The two TimeSpan getters share GetTimeSpan, which reads its
 * variable again on every call, so a changed value is picked up by the next call without
 * rebuilding the object. The SSH progress schedule goes through StepwiseStepsFactory.Create
 * instead, which receives the logger, the variable name and a fallback schedule.
 */
using System;
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    public class ScriptExecutionConfiguration : IScriptExecutionConfiguration
    {
        const string ScriptStartingTimeoutEnvironmentVariableName = "OCTOPUS_SCRIPT_STARTING_TIMEOUT_IN_SECONDS";
        const string SshProgressUpdateDelayEnvironmentVariableName = "OCTOPUS_SSH_PROGRESS_UPDATE_STEP_WISE_CONFIGURATION";
        const string VerifySshStillExecutingDelayEnvironmentVariableName = "OCTOPUS_VERIFY_SSH_STILL_EXECUTING_DELAY_IN_SECONDS";

        private readonly Serilog.ILogger logger;
        private readonly int defaultScriptStartingTimeoutInSeconds;
        private readonly StepwiseConfiguration defaultSshProgressUpdateStepwiseConfiguration;
        private readonly int defaultVerifySshStillExecutingDelayInSeconds;

        /// <summary>
        /// Both second defaults are 120 unless the caller passes other values. A null stepwise
        /// default is stored as null and replaced by GetDefaultSteps at each call to
        /// GetSshProgressUpdateStepwiseConfiguration.
        /// </summary>
        public ScriptExecutionConfiguration(Serilog.ILogger logger, int defaultScriptStartingTimeoutInSeconds = 120, StepwiseConfiguration? defaultSshProgressUpdateStepwiseConfiguration = null, int defaultVerifySshStillExecutingDelayInSeconds = 120)
        {
            this.logger = logger;
            this.defaultScriptStartingTimeoutInSeconds = defaultScriptStartingTimeoutInSeconds;
            this.defaultSshProgressUpdateStepwiseConfiguration = defaultSshProgressUpdateStepwiseConfiguration;
            this.defaultVerifySshStillExecutingDelayInSeconds = defaultVerifySshStillExecutingDelayInSeconds;
        }

        public TimeSpan GetScriptStartingTimeout()
        {
            return GetTimeSpan(ScriptStartingTimeoutEnvironmentVariableName, defaultScriptStartingTimeoutInSeconds);
        }

        public StepwiseConfiguration GetSshProgressUpdateStepwiseConfiguration()
        {
            // The constructor default wins when given; only when it is null does the built-in
            // schedule become the fallback.
            return StepwiseStepsFactory.Create(logger, SshProgressUpdateDelayEnvironmentVariableName, defaultSshProgressUpdateStepwiseConfiguration ?? GetDefaultSteps());
        }

        /// <summary>
        /// Builds a new configuration and a new step list each time it is called.
        /// </summary>
        static StepwiseConfiguration GetDefaultSteps()
        {
            return new StepwiseConfiguration(1000, new List<StepwiseStep> { new(3000, 2000), new (10000, 5000) });
        }

        public TimeSpan GetVerifySshStillExecutingDelay()
        {
            return GetTimeSpan(VerifySshStillExecutingDelayEnvironmentVariableName, defaultVerifySshStillExecutingDelayInSeconds);
        }
        
        /// <summary>
        /// A value counts as an override only if it parses as an int and is above zero. For
        /// example, "30" gives 30 seconds, while an unset variable (TryParse fails on null), "0",
        /// "-5" or "abc" all fall back to defaultSeconds. The default itself is not checked, so a
        /// zero or negative default is used as given.
        /// </summary>
        static TimeSpan GetTimeSpan(string environmentVariableName, int defaultSeconds)
        {
            var hasConfigOverride = int.TryParse(Environment.GetEnvironmentVariable(environmentVariableName), out var timeoutSecondsOverride) &&
                                    timeoutSecondsOverride > 0;
            return hasConfigOverride
                ? TimeSpan.FromSeconds(timeoutSecondsOverride)
                : TimeSpan.FromSeconds(defaultSeconds);
        }
    }
}
