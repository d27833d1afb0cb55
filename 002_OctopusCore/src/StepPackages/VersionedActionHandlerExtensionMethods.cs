/*
 * Builds the API links for a versioned action handler's step UI script, logo and schema.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.StepPackages
{
    public static class VersionedActionHandlerExtensionMethods
    {
        public static LinkCollection GetLinksForStepPackages(this IVersionedActionHandler actionHandler)
        {
            // Each route is made from the handler's Id and Version as they are, with no encoding.
            return new LinkCollection()
                .Add("StepUI", $"/api/steps/{actionHandler.Id}/{actionHandler.Version}/ui.js")
                .Add("Logo", $"/api/steps/{actionHandler.Id}/{actionHandler.Version}/logo")
                .Add("Schema", $"/api/steps/{actionHandler.Id}/{actionHandler.Version}/schema");
        }
    }
}
