/*
 * Declares synchronous and asynchronous copying between a stream and a full path, each call
 * carrying a correlation ID.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IPackageReader
{
    void CopyTo(Stream stream, string fullPath, CorrelationId correlationId);
    Task CopyToAsync(Stream stream, string fullPath, CorrelationId correlationId, CancellationToken cancellationToken);
}
