/*
 * Master key action for community step templates. Its only custom logic decides which templates
 * hold secrets, and the rest is inherited from AbstractMasterKeyAction.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class CommunityActionTemplateMasterKeyAction : AbstractMasterKeyAction<CommunityActionTemplate, string>
{
    public CommunityActionTemplateMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    /// <summary>
    /// Returns true when a parameter is sensitive and has a default, or when any property value is
    /// flagged sensitive. A sensitive parameter without a default does not count, and a null
    /// property value counts as not sensitive.
    /// </summary>
    protected override bool ShouldHandle(CommunityActionTemplate template)
    {
        if (template.Parameters.Any(p => p.IsSensitive() && p.HasDefault))
            return true;

        return template.Properties.Any(p => p.Value?.IsSensitive ?? false);
    }
}
