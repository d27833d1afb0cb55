/*
 * Returns a new, unsaved machine policy for the current space as a JSON resource to serve as a
 * template. A fresh MachinePolicy is mapped through ResourceMapper with only its editable
 * properties and returned with 200 OK.
 */
using Nancy;
using Octopus.Core.Model.Policies;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class MachinePolicyTemplateAction : CustomActionResponder<MachinePolicyTemplateAction>
    {
        static readonly OctopusJsonRegistration<MachinePolicyResource> resultRegistration = Responder<CustomActionResponseDescriptor<MachinePolicyTemplateAction>>.RegisterReturnedResponse<MachinePolicyResource>(HttpStatusCode.OK);

        readonly ISpecificSpacePartition spacePartition;

        public MachinePolicyTemplateAction(ISpecificSpacePartition spacePartition)
        {
            this.spacePartition = spacePartition;
        }
        protected override IResponseProvider ExecuteRegistered()
        {
            // The policy is created in memory for the caller's space and is never stored.
            var machinePolicyTemplate = new MachinePolicy(spacePartition.Space.Id);
            // EditableProperties mode limits the resource to the fields a client may set.
            var machinePolicyResourceTemplate = ResourceMapper.ConvertTo<MachinePolicyResource>(machinePolicyTemplate, ResourceMapperMode.EditableProperties);
            return resultRegistration.ReturnOctopusJson(this, machinePolicyResourceTemplate);
        }

        protected override Permission ActionLevelPermission => Permission.None;
    }
}
