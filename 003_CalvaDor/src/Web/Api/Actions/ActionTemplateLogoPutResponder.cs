/*
 * Blocks logo uploads for action templates linked to a community template and leaves every other
 * upload to the base put responder.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Api.Actions
{
    public class ActionTemplateLogoPutResponder : BaseLogoPutResponder<ActionTemplate, ActionTemplateLogoPutResponder>
    {
        public ActionTemplateLogoPutResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore): base(store, attachmentStore)
        {
        }

        /// <summary>
        /// Returning true with a message rejects the upload; the message is null whenever the
        /// upload is allowed.
        /// </summary>
        protected override bool RejectAction(ActionTemplate model, out string rejectionMessage)
        {
            if (model.IsBasedOnCommunityTemplate())
            {
                rejectionMessage = "You cannot update logo of a template that is linked to a community template.";
                return true;
            }

            rejectionMessage = null;
            return false;
        }
    }
}
