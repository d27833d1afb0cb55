/*
 * Describes how one relationship is handled when its referenced document is deleted: an action, an
 * explanation, a formatter for veto messages, and two optional hooks. CheckVetoCondition decides
 * whether a given referencing document matches the rule. ExecuteSpecialCase runs extra work
 * through the query executor, using a DeletionContext.
 */
using System;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Deletion
{
    public class DeletionRule
    {
        private readonly Action<IOctopusQueryExecutor, DeletionContext> specialCaseAction;
        private readonly Func<IDocument, ReferencingDocument, bool> vetoCondition;

        public DeletionRule(RelationshipIdentifier relationshipIdentifier, DeletionAction deletionAction,
            string explanation, Func<VetoContext, string> formatter = null,
            Action<IOctopusQueryExecutor, DeletionContext> specialCaseAction = null, Func<IDocument, ReferencingDocument, bool> vetoCondition = null)
        {
            RelationshipIdentifier = relationshipIdentifier;
            DeletionAction = deletionAction;
            Explanation = explanation;
            this.specialCaseAction = specialCaseAction;
            this.vetoCondition = vetoCondition;
            // A missing formatter becomes one that returns an empty string, so callers can invoke
            // Formatter without checking for null.
            Formatter = formatter ?? (r => string.Empty);
        }

        public RelationshipIdentifier RelationshipIdentifier { get; }
        public DeletionAction DeletionAction { get; }
        public string Explanation { get; }
        public Func<VetoContext, string> Formatter { get; }

        public void ExecuteSpecialCase(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // When no special-case action was supplied, the null-conditional call makes this a
            // no-op.
            specialCaseAction?.Invoke(queryExecutor, context);
        }

        public bool CheckVetoCondition(IDocument subjectDocument, ReferencingDocument referencingDocument)
        {
            // Without a condition, every referencing document yields true; otherwise the supplied
            // delegate decides.
            return vetoCondition == null || vetoCondition(subjectDocument, referencingDocument);
        }
    }
}
