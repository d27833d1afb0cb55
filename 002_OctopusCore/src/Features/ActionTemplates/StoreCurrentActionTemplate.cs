/*
 * Saves a snapshot of an action template as a new version record. If the template has a logo, the
 * logo is copied under a key generated for that version. The version is then inserted with all
 * permissions.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.ActionTemplates;

public class StoreCurrentActionTemplate
{
    public static async Task Run(ActionTemplate actionTemplate, IOctopusQueryExecutor queryExecutor, IAttachmentStore attachmentStore, CancellationToken cancellationToken)
    {
        var id = await queryExecutor.AllocateIdAsync<ActionTemplateVersion, string>(cancellationToken);
        // If no id is allocated, nothing is stored and the method simply returns.
        if (id is null)
            return;

        var currentVersion = actionTemplate.TakeSnapshot(id.ToActionTemplateId());

        if (actionTemplate.LogoAttachmentKey != null)
        {
            // The version gets its own attachment key, generated from the version with the true
            // flag. It keeps the MIME type the snapshot already carries.
            currentVersion.ChangeLogo(new LogoAttachmentKey(AttachmentKeyGenerator.For(currentVersion, true)), 
                currentVersion.LogoAttachmentMimeType);
            var logo = attachmentStore.Get(actionTemplate.LogoAttachmentKey.Value);
            // The stream is disposed after Put. If the template's attachment is missing, nothing
            // is copied, but the version still holds the new key.
            await using (logo)
                if (logo != null)
                    attachmentStore.Put(currentVersion.LogoAttachmentKey!.Value, logo);
        }

        await queryExecutor.AsUserWithAllPermissions()
            .InsertAsync(currentVersion, cancellationToken);
    }
}
