/*
 * Adds two validation rules for deploy-release actions: the action properties must include a
 * project id and a deployment condition, each with its own message. Both rules are guarded by
 * DeployReleaseAction, so actions of any other type are not checked by them.
 */
using System;
using FluentValidation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.DeployRelease
{
    public class DeployReleaseValidator : IDeploymentActionValidator
    {
        /// <summary>
        /// Matches on the exact action type name and serves as the When condition for both rules.
        /// </summary>
        protected bool DeployReleaseAction(DeploymentActionValidationContext arg)
        {
            return arg.ActionType == SpecialVariables.Action.DeployRelease.ActionTypeName;
        }

        public void AddDeploymentValidationRule(AbstractValidator<DeploymentActionValidationContext> validator)
        {
            validator
                .RuleFor(a => a.Properties)
                .MustHaveProperty(SpecialVariables.Action.DeployRelease.ProjectId, "Please provide a project to deploy")
                .When(DeployReleaseAction);
            
            validator
                .RuleFor(a => a.Properties)
                .MustHaveProperty(SpecialVariables.Action.DeployRelease.DeploymentCondition, "Please provide the condition under which to deploy this release")
                .When(DeployReleaseAction);
        }
    }
}
