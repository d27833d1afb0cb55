/*
 * Serves a community action template's logo through the shared logo responder. It passes the
 * relational and attachment stores, the default library-template logo resource and a true flag,
 * whose effect lies in the base class.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Results;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Api.Registration;

namespace CalvaDor.Web.Api.Actions
{
    public class CommunityActionTemplateLogoGetResponder : BaseLogoGetResponder<CommunityActionTemplate, CommunityActionTemplateLogoGetResponder>
    {
        public CommunityActionTemplateLogoGetResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore) : base(store, attachmentStore, LogoResources.DefaultLibraryTemplateLogo, true)
        {
        }
    }
}
