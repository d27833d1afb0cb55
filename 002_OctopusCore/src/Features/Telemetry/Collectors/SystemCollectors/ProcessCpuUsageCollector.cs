/*
 * Reports the current process's average CPU usage since it started, as an integer percentage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class ProcessCpuUsageCollector : ISystemTelemetryCollector
    {
        private readonly IClock clock;

        public ProcessCpuUsageCollector(IClock clock)
        {
            this.clock = clock;
        }

        public string TelemetryKey { get => "cpu"; }

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var currentProcess = Process.GetCurrentProcess();
            var cpuValue = GetCpuUsage(currentProcess);
            return new KeyValuePair<string, object>(TelemetryKey, cpuValue);
        }

        int GetCpuUsage(Process currentProcess)
        {
            // Divides total processor time by the wall-clock time since start, then multiplies by
            // 100: 30 s of CPU over 60 s of uptime gives 50. The cast truncates, so 49.9 becomes
            // 49. Processor time adds up across cores, so the value can exceed 100 on multi-core
            // machines. Local time is compared with StartTime, which is also local.
            return (int)(currentProcess.TotalProcessorTime.Ticks / (double)(clock.GetLocalTime().Subtract(currentProcess.StartTime).Ticks) * 100d);
        }
    }
}
