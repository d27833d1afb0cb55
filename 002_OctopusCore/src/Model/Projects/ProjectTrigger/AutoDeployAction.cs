/*
 * A trigger action of the auto-deploy type that carries one setting, whether to redeploy when a
 * machine has already been deployed to. The base constructor fixes its action type, and DeepClone
 * copies that setting onto a new instance.
 */
using Octopus.Core.Features.Projects;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Triggers;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    [GenerateIDeepCloneable]
    public partial class AutoDeployAction : TriggerAction, IDeploymentTriggerAction
    {
        public AutoDeployAction() : base(TriggerActionType.AutoDeploy)
        {
        }

        public bool ShouldRedeployWhenMachineHasBeenDeployedTo { get; set; }

        protected AutoDeployAction(AutoDeployAction source) : base(source)
        {
            // Only this flag is set here; everything else the base class holds is copied by
            // base(source).
            ShouldRedeployWhenMachineHasBeenDeployedTo = source.ShouldRedeployWhenMachineHasBeenDeployedTo;
        }

        public override AutoDeployAction DeepClone()
        {
            return new AutoDeployAction(this);
        }
    }
}
