/*
 * Implements transaction telemetry by ignoring every duration and name passed to it.
 */
namespace Octopus.Core.RelationalStorage.Diagnostics
{
    public class NoOpTransactionTelemetry : ITransactionTelemetry
    {
        public void Write(long duration, string transactionName)
        {
        }
    }
}
