/*
 * Looks up action templates in a document store, either by id or name through a reference
 * collection, or by a given version number. The version lookup answers from the live template when
 * it matches, falls back to stored earlier versions, and throws when neither holds that version.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates
{
    public static partial class ActionTemplateDocumentStoreExtensionMethods
    {
        /// <summary>
        /// Wraps the single id-or-name in a ReferenceCollection so the store's collection lookup
        /// can match it.
        /// </summary>
        public static IReadOnlyCollection<ActionTemplate> Find(this IDocumentStore<ActionTemplate, string> documentStore, string idOrName)
        {
            return documentStore.Find(new ReferenceCollection(idOrName));
        }

        public static async Task<IActionTemplate?> FindByTemplateVersion(this IDocumentStore<ActionTemplate, string> documentStore, IDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore, string templateId, int templateVersion, CancellationToken cancellationToken)
        {
            var template = await documentStore.GetAsync(templateId, cancellationToken);
            // The live template answers directly when it already is the requested version, so the
            // version store is only queried for older versions.
            if (templateVersion == template.Version)
            {
                return template;
            }
        
            // Earlier versions point back to the live template through LatestActionTemplateId;
            // SingleOrDefaultAsync throws if two stored versions share that id and number.
            var possiblePreviousVersion = await actionTemplateVersionDocumentStore
                                                .Query()
                                                .Where(x => x.LatestActionTemplateId == templateId)
                                                .Where(x => x.Version == templateVersion)
                                                .AsAsyncEnumerable(cancellationToken)
                                                .SingleOrDefaultAsync(cancellationToken);

            if (possiblePreviousVersion == null)
            {
                throw new EntityNotFoundException()
                      .WithEntityType<ActionTemplate>()
                      .WithData("Id", templateId)
                      .WithData("Version", templateVersion);
            }

            return possiblePreviousVersion;
        }
    }
}
