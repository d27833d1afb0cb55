/*
 * Supplies a host lifetime that does nothing: waiting for start and stopping both complete at
 * once. UseNoopLifetime registers it as the IHostLifetime singleton, and the usual container
 * resolves the last registration of a service.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CalvaDor.Web.Hosting
{
    public static class HostBuilderExtensionMethods
    {
        public static IHostBuilder UseNoopLifetime(this IHostBuilder builder)
        {
            return builder.ConfigureServices(services => { services.AddSingleton<IHostLifetime, NoopLifetime>(); });
        }
    }
    
    public class NoopLifetime: IHostLifetime
    {
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public async Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
