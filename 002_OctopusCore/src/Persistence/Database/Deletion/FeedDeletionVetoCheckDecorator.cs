/*
 * Adds a feed-specific rule to the general deletion check for feeds. After the wrapped check
 * completes, any failures returned by BuiltInFeedsCannotBeDeleted for the feed are raised together
 * as one DomainValidationException. If the wrapped check throws, the built-in feed check never
 * runs.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class FeedDeletionVetoCheckDecorator : IDocumentDeletionVetoCheck<Feed, string>
    {
        readonly IDocumentDeletionVetoCheck<Feed, string> vetoCheck;
        
        public FeedDeletionVetoCheckDecorator(IDocumentDeletionVetoCheck<Feed, string> vetoCheck)
        {
            this.vetoCheck = vetoCheck;
        }
        
        public async ValueTask EnsureCanBeDeleted(Feed model, CancellationToken cancellationToken)
        {
            await vetoCheck.EnsureCanBeDeleted(model, cancellationToken);
            var results = model.BuiltInFeedsCannotBeDeleted().ToArray();
            if (results.Any())
            {
                throw new DomainValidationException(new FluentValidation.Results.ValidationResult(results));
            }
        }
    }
}
