/*
 * Protects the built-in package feed of a space with two layers chained on one builder. A
 * conventional layer asks for FeedView to read and BuiltInFeedAdminister to edit, create or
 * delete. A custom layer then compares each update with the stored copy and vetoes changes to feed
 * type, username or password, and vetoes every delete. UnmodifiedBuiltInFeedData is the small
 * snapshot of the stored values used in that comparison.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Users;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using BuiltInFeed = Octopus.Core.Model.Feeds.BuiltInFeed;
    public class BuiltInFeedRestrictionDefinition : SpaceDocumentRestrictionDefinition<BuiltInFeed, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<BuiltInFeed, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(conventions =>
                        conventions
                            .View(Permission.FeedView)
                            .Edit(Permission.BuiltInFeedAdminister)
                            .Create(Permission.BuiltInFeedAdminister)
                            .Delete(Permission.BuiltInFeedAdminister),
                    scoping => scoping.NotScoped()).And()
                .AddCustomRestriction<BuiltInFeedCustomRestriction>();
        }
    }

    [NoApplicableSpacePermissions]
    public class BuiltInFeedCustomRestriction : SpaceDocumentRestriction<BuiltInFeed>
    {
        /// <summary>
        /// Supplies the stored copy of a feed so an update can be compared with what is saved, not
        /// with the incoming model.
        /// </summary>
        readonly UnmodifiedDataProvider<BuiltInFeed, string> unmodifiedDataProvider;

        public BuiltInFeedCustomRestriction(UnmodifiedDataProvider<BuiltInFeed, string> unmodifiedDataProvider)
        {
            this.unmodifiedDataProvider = unmodifiedDataProvider;
        }

        /// <summary>
        /// Vetoes an update that changes feed type, username or password; any other update is
        /// passed to the base restriction's result.
        /// </summary>
        public override RestrictionResult CanUpdate(BuiltInFeed model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Read through the caller's query executor, so the stored copy comes from the same
            // query context as the update check.
            var fetchedFeed = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);

            // Only the three locked fields are copied into the snapshot; everything else on the
            // feed is free to change here.
            var beforeUpdate = new UnmodifiedBuiltInFeedData(fetchedFeed.FeedType, fetchedFeed.Username, fetchedFeed.Password);

            // Appending string.Empty turns a null username into an empty one, so null and ""
            // compare equal: a stored null with an incoming "" gives "" on both sides and is not
            // vetoed. Passwords are compared by Value with null propagation, so two missing
            // passwords also match.
            if (beforeUpdate.FeedType != model.FeedType || beforeUpdate.Username + string.Empty != model.Username + string.Empty || beforeUpdate.Password?.Value != model.Password?.Value)
            {
                return RestrictionResult.Veto("Cannot modify the feedtype, username or/and password on a built-in feed.");
            }

            return base.CanUpdate(model, principal, queryExecutor);
        }

        /// <summary>
        /// Deletion is vetoed for every principal, whatever permissions the conventional layer
        /// granted.
        /// </summary>
        public override RestrictionResult CanDelete(BuiltInFeed model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return RestrictionResult.Veto("The built-in feed cannot be deleted.");
        }

        /// <summary>
        /// The type-level delete check is vetoed too, so even the document type as a whole cannot
        /// be deleted.
        /// </summary>
        public override RestrictionResult CanDeleteDocumentType(ISpacePartitionPrincipal principal)
        {
            return RestrictionResult.Veto("The built-in feed cannot be deleted.");
        }
    }

    /// <summary>
    /// Immutable holder of the stored feed type, username and password, set once in the
    /// constructor.
    /// </summary>
    public class UnmodifiedBuiltInFeedData
    {
        public UnmodifiedBuiltInFeedData(FeedType feedType, string username, Octopus.Data.Model.SensitiveString password)
        {
            FeedType = feedType;
            Username = username;
            Password = password;
        }

        public FeedType FeedType { get; }
        public string Username { get; }
        public Octopus.Data.Model.SensitiveString Password { get; }
    }
}
