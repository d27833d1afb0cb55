/*
 * Records each transaction's duration as performance telemetry.
 */
using Octopus.Core.Features.Telemetry.Performance;
using Octopus.Core.Infrastructure.Persistence;

namespace Octopus.Core.RelationalStorage.Diagnostics
{
    public class TransactionPerformanceTelemetry: ITransactionTelemetry
    {
        private readonly IPerformanceTelemetry performanceTelemetry;

        public TransactionPerformanceTelemetry(IPerformanceTelemetry performanceTelemetry)
        {
            this.performanceTelemetry = performanceTelemetry;
        }

        public void Write(long duration, string transactionName)
        {
            // The name passes through TransactionName.GetCanonicalName before it is recorded; the
            // duration is passed on unchanged.
            performanceTelemetry.RecordTransaction(TransactionName.GetCanonicalName(transactionName), duration);
        }
    }
}
