/*
 * Runs a web API request asynchronously and returns a response provider, or null when there is
 * none.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

namespace CalvaDor.Extensibility;

public interface IAsyncActionInvoker
{
    Task<IOctoResponseProvider?> Execute(IOctoRequest request, CancellationToken token);
}
