/*
 * Contract to start and stop a gRPC server, both asynchronous and cancellable.
 */
using System.Threading.Tasks;

namespace CalvaDor.Web
{
    public interface IGrpcServerInitializer
    {
        Task Start(CancellationToken cancellationToken);
        Task Stop(CancellationToken cancellationToken);
    }
}
