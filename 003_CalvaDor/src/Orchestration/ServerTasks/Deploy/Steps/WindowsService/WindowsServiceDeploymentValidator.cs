/*
 * Adds FluentValidation rules that require a package ID and feed ID on Windows Service actions,
 * unless every package on the action is deferred.
 */
using System.Linq;
using FluentValidation;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using Octopus.Variables;
using Octopus.Variables.Special;
using ValidationExtensionMethods = CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation.ValidationExtensionMethods;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.WindowsService
{
    public class WindowsServiceDeploymentValidator : IDeploymentActionValidator
    {
        protected bool IsWindowsServiceAction(DeploymentActionValidationContext arg)
        {
            return arg.ActionType == SpecialVariables.Action.WindowsService.ActionTypeName;
        }

        public void AddDeploymentValidationRule(AbstractValidator<DeploymentActionValidationContext> validator)
        {
            // The rules apply when the action is a Windows Service action and either it has no
            // packages or at least one package is not deferred. For example, two packages that are
            // both deferred skip the rules, while zero packages enforce them.
            validator.When(a => IsWindowsServiceAction(a) && (a.Packages.Count() == 0 || a.Packages.Any(p => !Octopus.Core.Validation.ValidationExtensionMethods.IsDeferredPackage(p))), () =>
            {
                // Each rule checks the action's property bag and reports the given message when
                // the property is missing.
                validator.RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Package.PackageId, "Please provide a package ID to deploy");
                validator.RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Package.FeedId, "Please provide a feed for the package");
            });
        }
    }
}
