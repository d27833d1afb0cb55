/*
 * Once an action template has been stored, deletes every ActionTemplateVersion row whose
 * LatestActionTemplateId equals the template's Id. Before each row is deleted, that version's logo
 * attachment is deleted if it has a key. Both the transaction and the attachment store come in
 * through settable properties and are used without null checks.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class DeleteActionTemplateVersionsRule : PersistenceRule<ActionTemplate, ActionTemplateResource>
    {
        public override string Description => "Delete all versions of a given action template.";

        public IRelationalTransaction Transaction { get; set; }
        public IAttachmentStore AttachmentStore { get; set; }

        protected override void AfterStore(ActionTemplate model, ActionTemplateResource resource,
            ISpecialRuleContext context)
        {
            base.AfterStore(model, resource, context);

            // ToList reads all matching versions up front, so the deletes below work through a
            // fixed list.
            foreach (var dependentVersion in
                Transaction.Query<ActionTemplateVersion>()
                    .Where("LatestActionTemplateId", 0, model.Id)
                    .ToList())
            {
                // Versions without a logo key have no attachment to remove, and only their row is
                // deleted.
                if (dependentVersion.LogoAttachmentKey != null)
                {
                    AttachmentStore.Delete(dependentVersion.LogoAttachmentKey);
                }

                Transaction.Delete(dependentVersion);
            }
        }
    }
}
