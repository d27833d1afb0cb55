/*
 * Holds a pending telemetry send. Disposing it blocks until the task finishes, so a using block
 * waits for the post before exiting.
 */
using System;
using System.Threading.Tasks;

namespace Octopus.Migrator.Cli
{
    public class MigratorAmplitudeAnalyticsServiceCommand : IDisposable
    {
        readonly Task awaitable;

        public MigratorAmplitudeAnalyticsServiceCommand(Task awaitable)
        {
            this.awaitable = awaitable;
        }

        public void Dispose()
        {
            awaitable.GetAwaiter().GetResult();
        }
    }
}
