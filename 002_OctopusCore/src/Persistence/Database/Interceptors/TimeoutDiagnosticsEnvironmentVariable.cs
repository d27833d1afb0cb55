/*
 * Reads one environment variable to switch timeout diagnostics on; only "true", in any letter
 * case, enables them.
 */
using System;

namespace Octopus.Core.Persistence.Database.Interceptors;

public static class TimeoutDiagnosticsEnvironmentVariable
{
    /// <summary>
    /// Set once when the type initializes, so later changes to the variable are ignored; unset
    /// means false.
    /// </summary>
    public static bool IsEnabled { get; } =
        string.Equals(
            Environment.GetEnvironmentVariable("OCTOPUS__Diagnostics__TimeoutDiagnosticsEnabled") ?? "false",
            "true",
            StringComparison.OrdinalIgnoreCase);
}
