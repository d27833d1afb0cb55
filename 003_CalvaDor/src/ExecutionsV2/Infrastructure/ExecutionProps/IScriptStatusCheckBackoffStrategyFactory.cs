/*
 * Declares an asynchronous factory for a script status check backoff strategy, given a logger and
 * a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using Serilog;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IScriptStatusCheckBackoffStrategyFactory
{
    Task<IScriptStatusCheckBackoffStrategy> Create(ILogger logger, CancellationToken cancellationToken);
}
