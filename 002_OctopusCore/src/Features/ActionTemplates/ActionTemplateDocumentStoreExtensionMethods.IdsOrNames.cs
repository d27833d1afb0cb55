using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates
{
    public static partial class ActionTemplateDocumentStoreExtensionMethods
    {
        /// <summary>
        /// Matches each token against both Id and Name; a template found both ways is listed once,
        /// and tokens matching nothing are dropped.
        /// </summary>
        public static IReadOnlyCollection<ActionTemplate> Find(this IDocumentStore<ActionTemplate, string> documentStore, ReferenceCollection idsOrNames)
        {
            var tokens = idsOrNames.ToArray();

            var byIds = documentStore.Query().Where(t => tokens.Contains(t.Id)).ToArray();
            var byNames = documentStore.Query().Where(t => tokens.Contains(t.Name)).ToArray();

            return byIds.Union(byNames).ToArray();
        }
    }
}
