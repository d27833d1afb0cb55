/*
 * Serves project logos through the shared base logo GET responder, passing it the default project
 * logo and a true flag.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Api.Actions
{
    public class ProjectLogoGetResponder : BaseLogoGetResponder<Project, ProjectLogoGetResponder>
    {
        public ProjectLogoGetResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore) : base(store, attachmentStore, LogoResources.DefaultProjectLogo,
            true)
        {
        }
    }
}
