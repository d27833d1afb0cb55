/*
 * Master key action for library variable sets, keyed by string ids, with the work done by the base
 * class.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Variables;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class LibraryVariableSetMasterKeyAction : AbstractMasterKeyAction<LibraryVariableSet, string>
{
    public LibraryVariableSetMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    /// <summary>
    /// Only templates that are both sensitive and have a default count. A sensitive template
    /// without a default leaves the set unselected.
    /// </summary>
    protected override bool ShouldHandle(LibraryVariableSet set) => set.Templates.Any(t => t.IsSensitive() && t.HasDefault);
}
