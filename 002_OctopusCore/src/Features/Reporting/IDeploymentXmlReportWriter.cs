/*
 * Declares an async write of a deployment XML report into a stream supplied by the caller.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Reporting
{
    public interface IDeploymentXmlReportWriter
    {
        Task WriteTo(Stream stream, CancellationToken cancellationToken);
    }
}
