/*
 * Passes TenantVariable records, keyed by string identifiers, to AbstractMasterKeyAction without
 * overriding any of its behaviour.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Variables;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class TenantVariableMasterKeyAction : AbstractMasterKeyAction<TenantVariable, string>
{
    public TenantVariableMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }
}
