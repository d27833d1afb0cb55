/*
 * Decides whether a document may be deleted by finding every document that references it and
 * checking those references against the veto rule for their relationship. Success returns nothing.
 * A veto is reported by throwing CannotDeleteReferencedResourceException, which carries one
 * formatted message per vetoing rule. A tracing activity records the document type and id, and
 * when vetoed also records how many references vetoed.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Persistence.Database.Indexes;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Octopus.Diagnostics.OpenTelemetry;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class DocumentDeletionVetoCheck<TDocument, TKey> : IDocumentDeletionVetoCheck<TDocument, TKey>
        where TDocument : class, IId<TKey>
    {
        readonly IQueryExecutorProvider queryExecutorProvider;
        readonly IDocumentUsageFinder usageFinder;
        readonly IDeletionRules deletionRules;
        
        public DocumentDeletionVetoCheck(IQueryExecutorProvider queryExecutorProvider, IDocumentUsageFinder usageFinder, IDeletionRules deletionRules)
        {
            this.queryExecutorProvider = queryExecutorProvider;
            this.usageFinder = usageFinder;
            this.deletionRules = deletionRules;
        }

        public async ValueTask EnsureCanBeDeleted(TDocument model, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("DocumentDeletionVetoCheck.EnsureCanBeDeleted");
            activity?.SetTag("document.type", model.GetType().Name);
            activity?.SetTag("document.id", model.Id.ToString());

            var executor = (await queryExecutorProvider.GetAsync(cancellationToken)).AsUserWithAllPermissions();
            
            // References carry their relationship as text and are grouped by its enum value, so
            // each group is checked against a single rule.
            var referencingDocuments = usageFinder.FindReferences<TDocument, TKey>(executor, model)
                .GroupBy(r => r.Relationship.ToEnum<RelationshipIdentifier>());

            // Groups whose relationship has no veto rule become empty, groups where no reference
            // meets the rule's condition are dropped, and the rest are keyed by their rule with
            // only the meeting references kept. Example: two references under relationship A, one
            // meeting A's condition, plus one under B with no rule, give A's rule mapped to that
            // one reference.
            var vetoingFailures = referencingDocuments.ToDictionary(x => x.Key, x => x.Where(r => deletionRules.TryGetVetoRule(x.Key, out _)))
                .Where(x => x.Value.Any(r => deletionRules.TryGetVetoRule(x.Key, out var rule) && rule.CheckVetoCondition(model, r)))
                .ToDictionary(x => deletionRules.TryGetVetoRule(x.Key, out var vetoingRule) ? vetoingRule : null,
                    x => x.Value.Where(r => vetoingDocumentFilter(r, x.Key)).ToList());
            
            if (!vetoingFailures.Any())
            {
                return;
            }

            // Counts references across all vetoing rules, not the number of rules.
            activity?.SetTag("document.referencing_documents.veto_count", vetoingFailures.SelectMany(r => r.Value).Count());

            // Each rule's formatter receives the executor, the document id as text and that rule's
            // vetoing references, producing one message per rule.
            throw new CannotDeleteReferencedResourceException(vetoingFailures.Select(r => r.Key.Formatter(new VetoContext(executor, model.Id.ToString(), r.Value))).ToArray());
            
            // Used by the last step above, so formatters see only references whose condition
            // holds, not every reference of the relationship.
            bool vetoingDocumentFilter(IReferencingDocument r, RelationshipIdentifier relationship)
            {
                return deletionRules.TryGetVetoRule(relationship, out var deletionRule) &&
                       deletionRule.CheckVetoCondition(model, r);
            }
        }
    }
}
