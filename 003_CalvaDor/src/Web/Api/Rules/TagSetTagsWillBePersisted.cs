/*
 * Copies the submitted tags onto the tag set before it is stored, numbering their sort orders when
 * none were given. After the store it gives each new tag an id built from the set's id and a
 * freshly allocated id. It then vetoes tags whose ids belong to another set, cannot be parsed or
 * are duplicated, and saves the set again only when new ids were assigned.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TagSetTagsWillBePersisted : PersistenceRule<TagSet, TagSetResource>
    {
        public override string Description => "Maps TagResource to Tag entity and sets Id to new Guid if missing.";

        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(TagSet model, TagSetResource resource, ISpecialRuleContext context)
        {
            model.Tags = resource.Tags.Select(tag => new Tag
            {
                Color = tag.Color,
                Description = tag.Description,
                Name = tag.Name,
                SortOrder = tag.SortOrder,
            }.WithId(tag.Id)).ToList();

            // When every tag has sort order zero, tags are numbered in resource order, so three
            // tags all at 0 become 0, 1 and 2. This also holds for an empty list. A single nonzero
            // value keeps all orders as sent.
            if (model.Tags.All(x => x.SortOrder == 0))
            {
                var order = 0;
                foreach (var tag in model.Tags)
                {
                    tag.SortOrder = order++;
                }
            }
        }

        protected override void AfterStore(TagSet tagSet, TagSetResource resource, ISpecialRuleContext context)
        {
            var idsChanged = false;

            try
            {
                foreach (var tag in tagSet.Tags)
                {
                    // A blank id marks a new tag; its id needs tagSet.Id, which this step reads
                    // after the store.
                    if (string.IsNullOrWhiteSpace(tag.Id))
                    {
                        var tagId = CanonicalTagName.FromParts(tagSet.Id, Transaction.AllocateId("Tag", "Tags")).FormattedName;
                        tag.WithId(tagId);
                        idsChanged = true;
                        continue;
                    }

                    //ensure given tags are correct for this set
                    var canonicalName = CanonicalTagName.FromFormattedName(tag.Id);
                    if (canonicalName.TagSetName != tagSet.Id)
                    {
                        context.VetoResponse = ErrorResponse.BadRequest($"Tag Id is in invalid format.");
                        return;
                    }
                }
            }
            catch (System.FormatException)
            {
                context.VetoResponse = ErrorResponse.BadRequest($"Tag Id is in invalid format.");
                return;
            }

            // New and existing ids are compared together, so an id repeated anywhere in the set is
            // rejected.
            if (tagSet.Tags.Select(t => t.Id).Distinct().Count() != tagSet.Tags.Count())
            {
                context.VetoResponse = ErrorResponse.BadRequest($"Duplicate Tag Ids found.");
                return;
            }

            // The set is updated again only when new ids were written onto its tags.
            if (idsChanged)
            {
                Transaction.Update(tagSet);
            }
        }
    }
}
