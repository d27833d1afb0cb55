/*
 * Adapts action template resources for backwards compatibility. One method hands package
 * polyfilling to the shared deployment-action helper using the injected feed store. The other
 * keeps three pairs of package properties in step within the resource's property collection, each
 * pair being a current name and its NuGet-prefixed counterpart.
 */
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ActionTemplates
{
    public class ActionTemplateResourcePolyfill : IActionTemplateResourcePolyfill
    {
        private readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;

        public ActionTemplateResourcePolyfill(IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
        {
            this.feedDocumentStore = feedDocumentStore;
        }

        public void PolyfillPackageProperties(ActionTemplateResource resource,
            ActionTemplate? model = null)
        {
            // The model is optional; when omitted, null is passed on to the helper.
            DeploymentActionPackageBackwardsCompatibility.PolyfillPackages(feedDocumentStore, resource, model);
        }

        public void CorrectStepWithDeprecatedProperties(ActionTemplateResource resource)
        {
            // The pairs cover package id, package version and feed id, each synced in place on
            // resource.Properties.
            ProcessPackageBackwardsCompatibility.SyncDeprecatedProperties(resource.Properties,
                SpecialVariables.Action.Package.PackageId,
                SpecialVariables.Action.Package.NuGetPackageId);
            ProcessPackageBackwardsCompatibility.SyncDeprecatedProperties(resource.Properties,
                SpecialVariables.Action.Package.PackageVersion,
                SpecialVariables.Action.Package.NuGetPackageVersion);
            ProcessPackageBackwardsCompatibility.SyncDeprecatedProperties(resource.Properties,
                SpecialVariables.Action.Package.FeedId,
                SpecialVariables.Action.Package.NuGetFeedId);
        }
    }
}
