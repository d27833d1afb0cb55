/*
 * Describes the action that configures a certificate in a WildFly/EAP server. It maps the
 * certificate action type to WildflyDeployCertificateActionHandler, always selects specific
 * targets, and is user-facing with no server-side preference.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class WildflyDeployCertificateActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.WildFly.CertificateActionTypeName;

        /// <summary>
        /// Both arguments are unused, so selection never varies: the step's specific targets are
        /// always chosen.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.SpecificTargets;
        }

        public System.Type ActionHandlerType => typeof(WildflyDeployCertificateActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Configure certificate for WildFly or EAP";

        public string Description => "Configure a certificate in a Wildfly 10+ or EAP 6+ server";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
