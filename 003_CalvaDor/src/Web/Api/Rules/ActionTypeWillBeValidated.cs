/*
 * Persistence rule that checks an action template after it is mapped and before it is stored. It
 * gets the validator registered for the template's action type and checks the template's
 * properties against it. Any remaining errors veto the save with a 400 that lists their messages.
 */
using System;
using System.Linq;
using Nancy;
using Octopus.Client.Model;
using Octopus.Platform.Deployment.Server;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Variables;
using Octopus.Platform.Web.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ActionTypeWillBeValidated : PersistenceRule<ActionTemplate, ActionTemplateResource>
    {
        /// <summary>
        /// Set through the property, and must be set before the rule runs.
        /// </summary>
        public IDeploymentActionRegistry ValidatorRegistry { get; set; }

        public override string Description
        {
            get { return "All properties required by the action type must be specified or bound."; }
        }

        protected override void AfterMapBeforeStore(ActionTemplate model, ActionTemplateResource resource, ISpecialRuleContext context)
        {
            var validator = ValidatorRegistry.GetDefinition(model.ActionType).GetValidator();
            // The check runs against an empty properties dictionary. Errors about the target-roles
            // property are dropped, so a template may leave target roles unset.
            var errors = validator.GetValidationErrors(model.Properties, new PropertiesDictionary())
                .Where(e => !SpecialVariables.Action.TargetRoles.Equals(e.PropertyName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (errors.Any())
                context.VetoResponse = ErrorResponse.BadRequest(errors.Select(e => e.ErrorMessage).ToArray());
        }
    }
}
