/*
 * Declares an asynchronous, cancellable step that turns an account's OIDC context into the OpenID
 * Connect context used during execution.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public interface IExecutionOpenIdConnectContextResolver
    {
        Task<ExecutionOpenIdConnectContext> Resolve(AccountOidcContext accountOidcContext, CancellationToken cancellationToken);
    }
}
