using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class StoreCurrentActionTemplate
    {
        /// <summary>
        /// Saves the given template as a new stored version under a freshly allocated id. If the
        /// template has a logo key, the snapshot gets its own attachment key. The logo bytes are
        /// copied to that key when the stored stream exists. The snapshot row is then inserted with
        /// all permissions.
        /// </summary>
        public static void Run(ActionTemplate actionTemplate, IOctopusQueryExecutor queryExecutor, IAttachmentStore attachmentStore)
        {
            var snapshot = actionTemplate.TakeSnapshot();
            snapshot.Id = queryExecutor.AllocateId(typeof(ActionTemplateVersion));

            if (actionTemplate.LogoAttachmentKey != null)
            {
                snapshot.LogoAttachmentKey = AttachmentKeyGenerator.For(snapshot, true);
                using (var stream = attachmentStore.Get(actionTemplate.LogoAttachmentKey))
                {
                    // A missing stream leaves the snapshot with a new logo key but no copied
                    // attachment.
                    if (stream != null)
                        attachmentStore.Put(snapshot.LogoAttachmentKey, stream);
                }
            }

            queryExecutor.AsUserWithAllPermissions().Insert(snapshot);
        }
    }

    /// <summary>
    /// Runs in BeforeMap, so the snapshot is taken from the model as it was before the incoming
    /// resource was mapped. That way the previous version of the template is the one that gets
    /// stored.
    /// </summary>
    public class StoreCurrentActionTemplateRule : PersistenceRule<ActionTemplate, ActionTemplateResource>
    {
        public override string Description => "Store current version of action template.";
        
        public IOctopusRelationalTransaction Transaction { get; set; }

        public IAttachmentStore AttachmentStore { get; set; }

        protected override void BeforeMap(ActionTemplate model, ActionTemplateResource resource, ISpecialRuleContext context)
        {
            // The transaction serves as the query executor for both id allocation and the insert.
            StoreCurrentActionTemplate.Run(model, Transaction, AttachmentStore);
        }
    }
}
