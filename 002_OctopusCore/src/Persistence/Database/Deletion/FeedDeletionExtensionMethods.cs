using System.Collections.Generic;
using FluentValidation.Results;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public static class FeedDeletionExtensionMethods
    {
        /// <summary>
        /// The built-in package feed and the project feed come with every space; deleting either is
        /// refused with one failure, and any other feed yields none.
        /// </summary>
        public static IEnumerable<ValidationFailure> BuiltInFeedsCannotBeDeleted(this Feed feed)
        {
            if (feed.FeedType is FeedType.BuiltIn or FeedType.OctopusProject)
            {
                yield return new ValidationFailure(nameof(Feed.FeedType), "The built-in feeds cannot be deleted.");
            }
        }
    }
}
