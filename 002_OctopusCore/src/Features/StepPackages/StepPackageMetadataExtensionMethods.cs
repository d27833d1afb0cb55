/*
 * Builds the three API links a client uses to fetch a step package's UI script, logo and schema,
 * each path keyed by the metadata's id and version.
 */
using Octopus.Core.StepPackages;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.StepPackages
{
    public static class StepPackageMetadataExtensionMethods
    {
        public static LinkCollection GetLinksForStepPackages(this IStepPackageMetadata metadata)
        {
            var links = new LinkCollection();
            links
                .Add("StepUI", $"/api/steps/{metadata.Id}/{metadata.Version}/ui.js")
                .Add("Logo", $"/api/steps/{metadata.Id}/{metadata.Version}/logo")
                .Add("Schema", $"/api/steps/{metadata.Id}/{metadata.Version}/schema");
            return links;
        }
    }
}
