/*
 * Fixed five-minute script mutex timeouts for health checks and Tentacle upgrades.
 */
using System;

namespace Octopus.Worker
{
    public static class WorkerScriptMutexTimeouts
    {
        public static readonly TimeSpan HealthCheck = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan TentacleUpgrade = TimeSpan.FromMinutes(5);
    }
}
