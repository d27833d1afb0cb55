/*
 * Checks that every package on an action template resource that names a feed refers to a feed the
 * injected feed store can find. It returns a validity flag and, on failure, a message.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ActionTemplates
{
    public class ActionTemplateResourceValidator : IActionTemplateResourceValidator
    {
        private readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;

        public ActionTemplateResourceValidator(IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
        {
            this.feedDocumentStore = feedDocumentStore;
        }

        /// <summary>
        /// Every package that names a feed must name one that exists; a feed given as a variable
        /// expression is only known at deployment, so it passes.
        /// </summary>
        public (bool isValid, string? message) PackageFeedMustBeValid(ActionTemplateResource resource)
        {
            foreach (var package in resource.Packages)
            {
                // A missing FeedIdOrName yields null here and is skipped like a blank or
                // whitespace value.
                var feedIdOrName = package.FeedIdOrName?.Value;
                if (string.IsNullOrWhiteSpace(feedIdOrName) || feedIdOrName.IsAnOctostacheExpression())
                    continue;

                // Returns on the first unknown feed, so the message names only that package; an
                // empty Packages list yields (true, null).
                if (feedDocumentStore.Find(package.FeedIdOrName) == null)
                    return (false, $"The feed '{feedIdOrName}' used by package '{package.PackageId}' could not be found.");
            }

            return (true, null);
        }
    }
}
