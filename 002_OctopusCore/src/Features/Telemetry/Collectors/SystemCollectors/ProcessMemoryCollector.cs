/*
 * Reports the current server process's private memory size, in bytes, as a single system telemetry
 * value. The read is synchronous; the awaited completed task only fits the asynchronous interface.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Configuration;
using CalvaDor.Extensibility.Authentication.Extensions;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class ProcessMemoryCollector : ISystemTelemetryCollector
    {
        public string TelemetryKey => "memory";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            var currentProcess = Process.GetCurrentProcess();
            return new KeyValuePair<string, object>(TelemetryKey, currentProcess.PrivateMemorySize64);
        }
    }
}
