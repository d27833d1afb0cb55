/*
 * Turns the action part of a project trigger resource into the matching model action, after
 * general mapping and before the store. AfterMapBeforeStore picks the model class from both the
 * resource's ActionType and its runtime class. ValidateAndMap then runs any registered validator
 * for that class and either builds a new action or updates the existing one. A failed validation
 * or an unrecognised action sets a bad-request veto and leaves trigger.Action unchanged.
 */
using System;
using Nancy.Validation;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Mapping;

namespace CalvaDor.Web.Api.Rules
{
    public class TriggerActionMappingWillBeAppliedRule : PersistenceRule<ProjectTrigger, Core.Resources.ProjectTriggerResource>
    {
        public override string Description => "Map the appropriate trigger Action to a project trigger.";
        public IResourceMapper ResourceMapper { get; set; }
        public IModelValidatorLocator ValidatorLocator { get; set; }

        protected override void AfterMapBeforeStore(ProjectTrigger trigger, Core.Resources.ProjectTriggerResource resource, ISpecialRuleContext context)
        {
            // Each case needs the declared ActionType and the concrete resource class to agree.
            // For example, ActionType AutoDeploy carried on a DeployLatestReleaseActionResource
            // matches no case and falls to the default veto.
            switch (resource.Action.ActionType)
            {
                case TriggerActionType.AutoDeploy when resource.Action is AutoDeployActionResource autoDeployAction:
                    ValidateAndMap<AutoDeployAction>(trigger, autoDeployAction, context);
                    break;

                case TriggerActionType.DeployLatestRelease when resource.Action is DeployLatestReleaseActionResource deployLatestReleaseAction:
                    ValidateAndMap<DeployLatestReleaseAction>(trigger, deployLatestReleaseAction, context);
                    break;

                case TriggerActionType.DeployNewRelease when resource.Action is DeployNewReleaseActionResource deployNewReleaseAction:
                    ValidateAndMap<DeployNewReleaseAction>(trigger, deployNewReleaseAction, context);
                    break;

                default:
                    context.VetoResponse = ErrorResponse.BadRequest("The trigger action type for the project trigger could not be determined.");
                    return;
            }
        }

        /// <summary>
        /// The generic argument picks the model class to build. The resource is passed as object,
        /// so the validator lookup uses its runtime type.
        /// </summary>
        void ValidateAndMap<TAction>(ProjectTrigger trigger, object resource, ISpecialRuleContext context) where TAction : TriggerAction
        {
            var validator = ValidatorLocator.GetValidatorForType(resource.GetType());
            // When no validator is registered for the class, mapping goes ahead without
            // validation.
            if (validator != null)
            {
                var result = validator.Validate(resource, context.NancyContext);

                if (!result.IsValid)
                {
                    context.VetoResponse = ErrorResponse.BadRequest(result);
                    return;
                }
            }

            // A new instance is built when there is no action yet or the stored one is a different
            // class. For example, switching a trigger from AutoDeploy to DeployNewRelease replaces
            // the old action instead of mapping onto the wrong type.
            if (trigger.Action == null || trigger.Action.GetType() != typeof(TAction))
            {
                trigger.Action = ResourceMapper.ApplyToNew<TAction>(resource);
            }
            else
            {
                // When the classes match, the resource values are copied onto the action the
                // trigger already holds.
                ResourceMapper.ApplyToExisting(resource, trigger.Action);
            }
        }
    }
}
