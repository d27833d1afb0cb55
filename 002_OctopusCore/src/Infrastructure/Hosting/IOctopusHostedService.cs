using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Hosting
{
    // This is just a minimal mirror of the Microsoft IHostedService interface, which performs work asynchronously on octopus startup.
    // For now, this only supports being started, but could be expanded to be stopped when the server is shut down.
    public interface IOctopusHostedService
    {
        /// <summary>
        /// Runs when the server starts. It takes a cancellation token so that startup can be
        /// aborted.
        /// </summary>
        Task StartAsync(CancellationToken cancellationToken);
        
        // We might want to use this if we introduce a graceful shutdown or app restart in Core.
        Task StopAsync(CancellationToken cancellationToken);
    }
}
