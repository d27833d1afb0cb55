/*
 * Binds the shared logo GET behaviour to Space entities, giving the base its relational store,
 * attachment store, LogoResources.DefaultSpaceLogo and a false flag.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Api.Actions
{
    public class SpaceLogoGetResponder : BaseLogoGetResponder<Space, SpaceLogoGetResponder>
    {
        public SpaceLogoGetResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore) :
            base(store, attachmentStore, LogoResources.DefaultSpaceLogo, false)
        {
        }
    }
}
