/*
 * Performs signing key initialization asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Signing
{
    public interface ISigningKeyInitializer
    {
        Task Initialize(CancellationToken token);
    }
}
