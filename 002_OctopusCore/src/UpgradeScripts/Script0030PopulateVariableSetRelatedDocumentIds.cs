/*
 * Collects the machine, environment and channel ids that variable set variables are scoped to. It
 * gives the base populator one query that reads each VariableSet row's Id and JSON and one that
 * writes RelatedDocumentIds by Id.
 */
using System.Collections.Generic;
using Octopus.Core.UpgradeScripts.Helpers;
using CalvaDor.MessageContracts;

namespace Octopus.Core.UpgradeScripts;

public class Script0030PopulateVariableSetRelatedDocumentIds : RelatedDocumentIdPopulator
{
    const string SelectQuery = "SELECT Id, JSON FROM [dbo].[VariableSet]";
    const string UpdateQuery = "UPDATE [dbo].[VariableSet] SET RelatedDocumentIds=@RelatedDocumentIds WHERE Id=@Id;";

    public Script0030PopulateVariableSetRelatedDocumentIds()
        : base(SelectQuery, UpdateQuery)
    {

    }

    protected override ICollection<string> GetRelatedDocumentIds(dynamic jsonObject)
    {
        var refCollection = new ReferenceCollection();
        foreach (var variable in jsonObject.Variables)
        {
            var scope = variable.Scope;
            // A variable with no scope refers to no other documents, so it adds nothing.
            if (scope == null)
            {
                continue;
            }

            // Only these three scope kinds are gathered as related documents.
            AddRelatedDocuments(refCollection, scope.Machine);
            AddRelatedDocuments(refCollection, scope.Environment);
            AddRelatedDocuments(refCollection, scope.Channel);
        }
        return refCollection;
    }
}
