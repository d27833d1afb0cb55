/*
 * Reads the built-in worker feature toggle from an environment variable, passing true as its
 * default.
 */
using Octopus.Core.Properties;

namespace CalvaDor.Orchestration;

public static class ExecutorFeatureToggle
{
    public static bool IsBuiltInWorkerEnabled() =>
        EnvironmentVariables.TryGetOrDefault("OCTOPUS__FeatureToggles__BuiltinWorkerEnabled", true);
}
