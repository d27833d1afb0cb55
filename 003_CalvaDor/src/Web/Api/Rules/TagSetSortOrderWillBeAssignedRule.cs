using Nevermore;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    /// <summary>
    /// Gives a tag set with a zero or negative sort order a value equal to the number of stored tag
    /// sets, just before storing.
    /// </summary>
    public class TagSetSortOrderWillBeAssignedRule : PersistenceRule<TagSet, TagSetResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "If the SortOrder property is 0, it will be automatically set to the highest number so that the tag set appears at the end of the list.";

        protected override void AfterMapBeforeStore(TagSet model, TagSetResource resource, ISpecialRuleContext context)
        {
            var tagSet = model;

            // Positive sort orders are left unchanged.
            if (tagSet.SortOrder <= 0)
            {
                // With five stored tag sets, a new one gets 5. An existing set being re-saved is
                // included in the count.
                tagSet.SortOrder = Transaction.Query<TagSet>().Count();
            }
        }
    }
}
