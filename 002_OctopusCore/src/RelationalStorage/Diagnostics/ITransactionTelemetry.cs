/*
 * Records the duration of a transaction under its name.
 */
namespace Octopus.Core.RelationalStorage.Diagnostics
{
    public interface ITransactionTelemetry
    {
        void Write(long duration, string transactionName);
    }
}
