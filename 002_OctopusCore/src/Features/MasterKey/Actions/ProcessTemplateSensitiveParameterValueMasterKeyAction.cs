/*
 * Feeds every ProcessTemplateSensitiveParameterValue row to the base master-key action. It does
 * this by overriding GetCountAndStream with a direct query on the context's entity set. The base
 * class receives a total count along with a lazily read sequence of rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence.Database;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ProcessTemplateSensitiveParameterValueMasterKeyAction : AbstractMasterKeyAction<ProcessTemplateSensitiveParameterValue, ProcessTemplateSensitiveParameterValueId>
{
    public ProcessTemplateSensitiveParameterValueMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override async Task<(int count, IEnumerable<ProcessTemplateSensitiveParameterValue> models)> GetCountAndStream(OctopusDbContext dbContext, CancellationToken cancellationToken)
    {
        var query = dbContext.Set<ProcessTemplateSensitiveParameterValue>();
        // The count runs as its own query before any rows are read, so the caller knows the total
        // before it starts enumerating.
        var count = await query.CountAsync(cancellationToken);
        // AsNoTracking stops the context from tracking the returned entities, and AsEnumerable
        // keeps the query deferred, so rows are pulled only as the caller iterates.
        return (count, query.AsNoTracking().AsEnumerable());
    }
}
