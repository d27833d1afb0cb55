/*
 * Resolves an action template by id and optional version number. The live template answers when no
 * version is asked for or when its version matches; otherwise earlier versions are searched in a
 * separate store. A second method does the same with both stores accessed through
 * AsUserWithAllPermissions.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.ActionTemplates
{
    public class ActionTemplateVersionFinder
    {
        readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
        readonly IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore;

        public ActionTemplateVersionFinder(
            IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
            IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore)
        {
            this.actionTemplateDocumentStore = actionTemplateDocumentStore;
            this.actionTemplateVersionDocumentStore = actionTemplateVersionDocumentStore;
        }

        public async Task<IActionTemplate?> Find(ActionTemplateId id, int? version, CancellationToken cancellationToken)
        {
            var actionTemplate = await actionTemplateDocumentStore.GetOrNullAsync(id.Value, cancellationToken);

            // A null version means the live template is wanted, and the result is null if that id
            // does not exist.
            if (version == null) return actionTemplate;

            // For example, live version 5 with requested 3 skips this and queries stored versions
            // for Version 3; a missing live template also falls through to that query.
            if (actionTemplate != null && version.Value == actionTemplate.Version) return actionTemplate;

            var actionTemplateVersions = actionTemplateVersionDocumentStore
                .Query()
                .Where(z => z.LatestActionTemplateId == id.Value && z.Version == version.Value);

            // SingleOrDefault returns null when no stored version matches and throws if more than
            // one does.
            return actionTemplateVersions
                .AsEnumerable()
                .Cast<IActionTemplate>()
                .SingleOrDefault();
        }

        public async Task<IActionTemplate?> FindWithAllPermissions(ActionTemplateId id, int? version, CancellationToken cancellationToken)
        {
            // Mirrors Find step for step; only the store access differs.
            var actionTemplate = await actionTemplateDocumentStore.AsUserWithAllPermissions().GetOrNullAsync(id.Value, cancellationToken);

            if (version == null) return actionTemplate;

            if (actionTemplate != null && version.Value == actionTemplate.Version) return actionTemplate;

            var actionTemplateVersions = actionTemplateVersionDocumentStore
                .AsUserWithAllPermissions()
                .Query()
                .Where(z => z.LatestActionTemplateId == id.Value && z.Version == version.Value);

            return actionTemplateVersions
                .AsEnumerable()
                .Cast<IActionTemplate>()
                .SingleOrDefault();
        }
    }
}
