/*
 * Five-minute script mutex timeouts for health checks and Tentacle upgrades, kept as static
 * values.
 */
using System;

namespace CalvaDor.Orchestration.Targets;

public static class TargetsScriptMutexTimeouts
{
    public static readonly TimeSpan HealthCheck = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan TentacleUpgrade = TimeSpan.FromMinutes(5);
}
