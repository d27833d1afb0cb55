using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Events;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

/// <summary>
/// Special handling for <see cref="AuditStreamConfiguration"/> because it has a static ID
/// </summary>
public class AuditStreamConfigurationMasterKeyAction : AbstractConfigurationMasterKeyAction<AuditStreamConfiguration>
{
    public AuditStreamConfigurationMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        ILogger logger)
        : base(transactionProvider, eventStore, logger)
    {
    }

    /// <summary>
    /// The singleton is found by this fixed id rather than a generated one.
    /// </summary>
    protected override string SingletonId => "audit-stream";
}
