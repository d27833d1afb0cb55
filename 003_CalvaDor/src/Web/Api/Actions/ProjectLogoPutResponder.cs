/*
 * Handles project logo uploads by handing the store and attachment store to the generic base PUT
 * responder for Project.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Api.Actions
{
    public class ProjectLogoPutResponder : BaseLogoPutResponder<Project, ProjectLogoPutResponder>
    {
        public ProjectLogoPutResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore) : base(store, attachmentStore)
        {
        }
    }
}
