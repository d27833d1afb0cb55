/*
 * Describes how one kind of relationship between documents is handled when a document is deleted.
 * Each rule holds the action to take, an explanation, a formatter for veto messages, an optional
 * extra action and an optional veto condition. The generic form checks the subject document's type
 * at run time before applying the condition. The non-generic form fixes the document type to
 * IDocument and the key to string.
 */
using System;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Deletion;

public class DeletionRule(RelationshipIdentifier relationshipIdentifier, DeletionAction deletionAction, string explanation, Func<VetoContext, string> formatter = null, Action<IOctopusQueryExecutor, DeletionContext> specialCaseAction = null, Func<IDocument, IReferencingDocument, bool> vetoCondition = null)
    : DeletionRule<IDocument, string>(relationshipIdentifier, deletionAction, explanation, formatter, specialCaseAction, vetoCondition)
{
}

public class DeletionRule<TDocument, TKey>(RelationshipIdentifier relationshipIdentifier, DeletionAction deletionAction, string explanation, Func<VetoContext, string> formatter = null, Action<IOctopusQueryExecutor, DeletionContext> specialCaseAction = null, Func<TDocument, IReferencingDocument, bool> vetoCondition = null) :
    IDeletionRule
    where TDocument : class, IId<TKey>
{
    public RelationshipIdentifier RelationshipIdentifier { get; } = relationshipIdentifier;
    public DeletionAction DeletionAction { get; } = deletionAction;
    public string Explanation { get; } = explanation;
    /// <summary>
    /// With no formatter given, every veto message from this rule is an empty string.
    /// </summary>
    public Func<VetoContext, string> Formatter { get; } = formatter ?? (r => string.Empty);

    public void ExecuteSpecialCase(IOctopusQueryExecutor queryExecutor, DeletionContext context)
    {
        // Does nothing when no special-case action was supplied.
        specialCaseAction?.Invoke(queryExecutor, context);
    }

    public bool CheckVetoCondition(object subjectDocument, IReferencingDocument referencingDocument)
    {
        // A null subject also fails this pattern test, so it throws here instead of reaching the
        // condition.
        if (subjectDocument is not TDocument subject)
        {
            throw new ArgumentException($"Expected a document of type {typeof(TDocument)}", nameof(subjectDocument));
        }

        // With no veto condition, every reference under this rule counts as vetoing.
        return vetoCondition == null || vetoCondition(subject, referencingDocument);
    }
}
