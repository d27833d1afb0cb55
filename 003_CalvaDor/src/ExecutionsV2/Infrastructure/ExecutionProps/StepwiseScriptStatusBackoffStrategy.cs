/*
 * Computes the wait between script status checks. Create asks StepwiseStepsFactory for a JSON
 * stepwise configuration held in the named environment variable, falling back to the built-in
 * steps when none is usable. CalculateDelay then hands the start and current times to a
 * StepwiseBackOffStrategy, which returns the delay of the last step starting before the elapsed
 * time.
 */
using System;
using Newtonsoft.Json;
using NodaTime;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Serilog;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public class StepwiseScriptStatusBackOffStrategy : IScriptStatusCheckBackoffStrategy
{
    readonly StepwiseBackOffStrategy stepwiseBackOffStrategy;

    /// <summary>
    /// Private, so instances come only from Create, which settles the configuration once when the
    /// object is built.
    /// </summary>
    StepwiseScriptStatusBackOffStrategy(StepwiseConfiguration backoffConfiguration)
    {
        stepwiseBackOffStrategy = new StepwiseBackOffStrategy(backoffConfiguration);
    }

    public static StepwiseScriptStatusBackOffStrategy Create(ILogger logger)
    {
        return new StepwiseScriptStatusBackOffStrategy(
            StepwiseStepsFactory.Create(logger,
                                        "OCTOPUS_ScriptStatusStepwiseSteps",
                                        GetDefaultStepwiseSteps()
                                       ));
    }

    static StepwiseConfiguration GetDefaultStepwiseSteps()
    {
        const int initialDelayMs = 2500;
        // Traced through StepwiseBackOffStrategy: at 20 s elapsed, the steps starting at 0 and
        // 6000 both qualify and the later one wins, giving 5 s. At 90 s elapsed the delay is 30 s.
        // At zero elapsed no step qualifies because the comparison is strictly less than, so
        // initialDelayMs applies.
        return new(initialDelayMs,
                   [
                       /*startsAt, delayMs*/
                       new(0, 2500), //0s-5.999s, delay 2.5s
                       new(6000, 5000), //6s-30.999s, delay 5s
                       new(31000, 10000), //31s-60.999s, delay 10s
                       new(61000, 30000) //61s+, delay 30s
                   ]);
    }

    public TimeSpan CalculateDelay(Instant startTime, Instant currentTime, int iteration)
    {
        return stepwiseBackOffStrategy.CalculateDelay(startTime, currentTime, iteration);
    }
}

public static class StepwiseStepsFactory
{
    public static StepwiseConfiguration Create(ILogger logger,
                                               string stepwiseStepsEnvironmentVariable,
                                               StepwiseConfiguration defaultConfiguration)
    {
        return TryGetStepwiseStepsFromEnvironmentVariable(logger,
                                                          stepwiseStepsEnvironmentVariable) ?? defaultConfiguration;
    }

    static StepwiseConfiguration? TryGetStepwiseStepsFromEnvironmentVariable(
        ILogger logger,
        string stepwiseConfigurationEnvironmentVariable)
    {
        var stepwiseConfigurationEnvVariable =
            Environment.GetEnvironmentVariable(stepwiseConfigurationEnvironmentVariable);
        // An unset, empty or whitespace-only value skips parsing and yields null, so Create
        // returns the default configuration.
        if (!string.IsNullOrWhiteSpace(stepwiseConfigurationEnvVariable))
            try
            {
                var stepwiseConfiguration =
                    JsonConvert.DeserializeObject<StepwiseConfiguration>(stepwiseConfigurationEnvVariable);
                // A JSON literal null deserializes to null and falls through to return null
                // without logging a warning.
                if (stepwiseConfiguration != null) return stepwiseConfiguration;
            }
            catch (JsonException)
            {
                // Only JSON parse errors are caught and logged here; any other exception
                // propagates to the caller of Create.
                logger.Warning(
                               "Unable to parse Stepwise configuration from {EnvironmentVariable}, using default configuration instead",
                               stepwiseConfigurationEnvironmentVariable);
            }

        return null;
    }
}
