/*
 * Supplies four timing settings for unresponsive execution detection, each read once when the
 * provider is constructed. A setting comes from an environment variable named with a fixed prefix
 * plus the property name and parsed as a TimeSpan. An empty or unparseable value falls back to
 * that property's built-in default.
 */
using System;
using NodaTime;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

public class UnresponsiveExecutionTimeoutProvider : IUnresponsiveExecutionTimeoutProvider
{
    public UnresponsiveExecutionTimeoutProvider()
    {
        // For example, InitialDelayBeforeFirstTimeoutCheck set to "00:30:00" gives 30 minutes; if
        // it is unset or "abc", it stays at 5 minutes.
        InitialDelayBeforeFirstTimeoutCheck = GetSettingFromEnvironmentVariable(nameof(InitialDelayBeforeFirstTimeoutCheck)) ?? Duration.FromMinutes(5);
        MinimumServerUptime = GetSettingFromEnvironmentVariable(nameof(MinimumServerUptime)) ?? Duration.FromMinutes(10);
        TimeSinceLastActivityBeforeTimeout = GetSettingFromEnvironmentVariable(nameof(TimeSinceLastActivityBeforeTimeout)) ?? Duration.FromHours(24);
        TimeToAllowForHandlingInitialTimeout = GetSettingFromEnvironmentVariable(nameof(TimeToAllowForHandlingInitialTimeout)) ?? Duration.FromMinutes(5);
    }
    public Duration InitialDelayBeforeFirstTimeoutCheck { get; }
    public Duration MinimumServerUptime { get; }
    public Duration TimeSinceLastActivityBeforeTimeout { get; }
    public Duration TimeToAllowForHandlingInitialTimeout { get; }

    static Duration? GetSettingFromEnvironmentVariable(string settingName)
    {
        var environmentVariableName = $"OCTOPUS__UnresponsiveExecution__{settingName}";
        var settingValue = Environment.GetEnvironmentVariable(environmentVariableName);

        // Whitespace-only values are rejected before parsing, and TryParse keeps a bad value from
        // throwing.
        return string.IsNullOrWhiteSpace(settingValue) == false
               && TimeSpan.TryParse(settingValue, out var settingAsTimeSpan)
            ? Duration.FromTimeSpan(settingAsTimeSpan)
            : null;
    }
}
