/*
 * Asynchronously reports whether SHA-1 is supported and which log level to use, given as a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface ISha1SupportDetector
    {
        Task<bool> IsTentacleSha1Supported(CancellationToken cancellationToken);
        Task<string> GetLogLevel(CancellationToken cancellationToken);
    }
}
