/*
 * A deletion rule for one relationship. It holds the rule's action, an optional explanation and a
 * veto message formatter. It also has a veto check against a referencing document and a
 * special-case hook run through a query executor.
 */
using System;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database.Deletion;

public interface IDeletionRule
{
    RelationshipIdentifier RelationshipIdentifier { get; }
    string? Explanation { get; }
    DeletionAction DeletionAction { get; }
    Func<VetoContext, string> Formatter { get; }

    void ExecuteSpecialCase(IOctopusQueryExecutor queryExecutor, DeletionContext context);
    bool CheckVetoCondition(object subjectDocument, IReferencingDocument referencingDocument);
}
