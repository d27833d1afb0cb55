/*
 * Copies each Project's IncludedLibraryVariableSetIds from its stored JSON into the table column
 * of the same name. The constructor hands both queries to RelatedDocumentIdPopulator, and this
 * class supplies only the ID extraction for one JSON document.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Octopus.Core.UpgradeScripts.Helpers;
using CalvaDor.MessageContracts;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0048PopulateIncludedLibraryVariableSetIdsOnProjects : RelatedDocumentIdPopulator
    {
        const string SelectQuery = "SELECT Id, JSON FROM [dbo].[Project]";

        const string UpdateQuery =
            "UPDATE [dbo].[Project] SET IncludedLibraryVariableSetIds=@RelatedDocumentIds WHERE Id=@Id;";

        public Script0048PopulateIncludedLibraryVariableSetIdsOnProjects() : base(SelectQuery, UpdateQuery)
        {
        }

        protected override ICollection<string> GetRelatedDocumentIds(dynamic jsonObject)
        {
            var relatedDocumentIds = new ReferenceCollection();
            AddRelatedDocuments(relatedDocumentIds, jsonObject.IncludedLibraryVariableSetIds);

            return relatedDocumentIds;
        }
    }
}
