/*
 * Describes the built-in, user-facing "Deploy a Release" step to the step framework and ties its
 * action type to DeployReleaseActionHandler. Its only logic chooses machines according to whether
 * the step has target roles.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.DeployRelease
{
    public class DeployReleaseActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.DeployRelease.ActionTypeName;

        public Type ActionHandlerType => typeof(DeployReleaseActionHandler);

        public bool OverrideMachineForChildActions => true;

        public string Name => "Deploy a Release";

        public string Description => "Deploys a release of an Octopus project.";

        /// <summary>
        /// Null is returned here, and again by Features, rather than an empty value.
        /// </summary>
        public string Keywords => null;

        public bool IsUserFacing => true;

        /// <summary>
        /// A new three-element array is built on every read, so a caller that changes the returned
        /// array affects no other caller.
        /// </summary>
        public ActionHandlerCategory[] Categories => new[]
                                                     {
                                                         ActionHandlerCategory.BuiltInStep,
                                                         ActionHandlerCategory.Other,
                                                         ActionHandlerCategory.Featured
                                                     };

        public IEnumerable<string> Features => null;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // With target roles the release is deployed once per target in them; without, once.
            return step.HasTargetRoles ? MachineSelection.AllInTargetRoles : MachineSelection.None;
        }
    }
}
