/*
 * Blocks changes to a built-in feed's feed type, username and password, and vetoes deleting it;
 * any other update falls through to the base Restriction checks. CaptureUnmodifiedData hands the
 * model to the store. CanUpdate later asks the store for the unmodified data by the model's Id and
 * compares it field by field with the incoming model.
 */
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class BuiltInFeedCustomRestriction : Restriction<BuiltInFeed>
    {
        readonly RestrictionDataModificationStore<BuiltInFeed, UnmodifiedBuiltInFeedData, BuiltInFeedDataGetter> dataModificationStore;

        public BuiltInFeedCustomRestriction(RestrictionDataModificationStore<BuiltInFeed, UnmodifiedBuiltInFeedData, BuiltInFeedDataGetter> dataModificationStore)
        {
            this.dataModificationStore = dataModificationStore;
        }

        public override void CaptureUnmodifiedData(BuiltInFeed model)
        {
            dataModificationStore.KeepUnmodifiedDataFor(model);
        }

        public override RestrictionResult CanUpdate(BuiltInFeed model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var data = dataModificationStore.GetUnmodifiedDataFor(model.Id, queryExecutor);

            // Appending string.Empty turns a null username into an empty string, so null and ""
            // compare equal. For example, a stored null username and an incoming "" username pass
            // this check.
            if (data.FeedType != model.FeedType || data.Username + string.Empty != model.Username + string.Empty || data.Password != model.Password)
                return RestrictionResult.Veto("Cannot modify the feedtype, username or/and password on a built-in feed.");

            return base.CanUpdate(model, principal, queryExecutor);
        }

        public override RestrictionResult CanDelete(BuiltInFeed model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return RestrictionResult.Veto("The built-in feed cannot be deleted.");
        }

        /// <summary>
        /// Vetoes the type-wide delete check with the same message that CanDelete gives for a
        /// single feed.
        /// </summary>
        public override RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal)
        {
            return RestrictionResult.Veto("The built-in feed cannot be deleted.");
        }
    }
}
