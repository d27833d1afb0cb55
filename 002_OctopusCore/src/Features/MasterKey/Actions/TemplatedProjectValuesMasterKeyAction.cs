/*
 * Limits master-key processing of templated project values to sets with at least one sensitive
 * parameter value. The content of those values is not examined, and an empty collection is
 * skipped.
 */
using System.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class TemplatedProjectValuesMasterKeyAction : AbstractMasterKeyAction<TemplatedProjectValues, TemplatedProjectValuesIdentifier>
{
    public TemplatedProjectValuesMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override bool ShouldHandle(TemplatedProjectValues set)
    {
        return set.SensitiveParameterValues.Any();
    }
}
