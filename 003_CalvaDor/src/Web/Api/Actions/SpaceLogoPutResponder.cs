/*
 * Binds the shared logo PUT behaviour to Space entities; the base receives only the relational
 * store and the attachment store, with no default logo.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Api.Actions
{
    public class SpaceLogoPutResponder : BaseLogoPutResponder<Space, SpaceLogoPutResponder>
    {
        public SpaceLogoPutResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore)
            : base(store, attachmentStore)
        {
        }
    }
}
