/*
 * Handles a proxy only when its password holds text. A null password, null value, empty string or
 * whitespace-only string keeps the proxy out of master-key processing.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ProxyMasterKeyAction : AbstractMasterKeyAction<Proxy, string>
{
    public ProxyMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override bool ShouldHandle(Proxy proxy)
    {
        return !string.IsNullOrWhiteSpace(proxy.Password?.Value);
    }
}
