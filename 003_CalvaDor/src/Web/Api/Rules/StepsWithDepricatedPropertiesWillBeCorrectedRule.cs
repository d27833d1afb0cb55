/*
 * Runs before an action template is mapped. It passes three pairs of package property keys
 * (package id, package version and feed id) from the resource's properties to
 * `DeploymentProcessUpdateAction.SyncDeprecatedProperties`. Each pair is the current key followed
 * by its deprecated NuGet-named key. Whatever that call changes in the properties is in place
 * before mapping onto the model.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Variables;


namespace CalvaDor.Web.Api.Rules
{
    public class StepsWithDepricatedPropertiesWillBeCorrectedRule  : PersistenceRule<ActionTemplate, ActionTemplateResource>
    {
        public override string Description => "Ensures that if a step template is saved with a depricated variable, it is synced up with the correctly expected variable";

        protected override void BeforeMap(ActionTemplate model, ActionTemplateResource resource, ISpecialRuleContext context)
        {
            DeploymentProcessUpdateAction.SyncDeprecatedProperties(resource.Properties, SpecialVariables.Action.Package.PackageId, SpecialVariables.Action.Package.NuGetPackageId);
            DeploymentProcessUpdateAction.SyncDeprecatedProperties(resource.Properties, SpecialVariables.Action.Package.PackageVersion, SpecialVariables.Action.Package.NuGetPackageVersion);
            DeploymentProcessUpdateAction.SyncDeprecatedProperties(resource.Properties, SpecialVariables.Action.Package.FeedId, SpecialVariables.Action.Package.NuGetFeedId);
        }
    }
}
