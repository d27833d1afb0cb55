/*
 * Replaces a tag set's tags with the incoming tag resources and allocates ids for the tag set and
 * for new tags where needed. A supplied tag id must belong to this tag set. A FormatException or
 * ArgumentException raised while building the tags is logged and rethrown as an
 * AggregateDomainException. Afterwards, all-zero sort orders are replaced by input positions, and
 * duplicate tag ids are rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.TagSets;
using Serilog;

namespace Octopus.Core.Features.TagSets
{
    public static class TagSetHelper
    {
        public static void ApplyTagsToModel(IOctopusQueryExecutor queryExecutor, ILogger logger, TagSet tagSet, IEnumerable<TagResource> newTags)
        {
            try
            {
                // The id is allocated first because the ownership check below compares each tag's
                // id against tagSet.Id.
                if (string.IsNullOrWhiteSpace(tagSet.Id))
                {
                    IdExtensionMethods.WithId(tagSet, queryExecutor.AllocateId<TagSet, string>());
                }

                // Existing tags are cleared, so any tag left out of newTags is dropped from the
                // tag set.
                tagSet.ChangeTags([]);
                foreach (var tagResource in newTags)
                {
                    // Normalising a blank id to null makes the following checks treat the tag as
                    // new.
                    if (string.IsNullOrWhiteSpace(tagResource.Id))
                    {
                        tagResource.Id = null;
                    }

                    // Rejects an id that names a different tag set.
                    if (!string.IsNullOrWhiteSpace(tagResource.Id) && tagResource.Id.ToTagCanonicalId()?.TagSetId.Value != tagSet.Id)
                    {
                        throw new DomainException("Tag Id does not match parent TagSet's Id.");
                    }

                    // When no canonical tag id comes from the resource, a fresh Tag id is
                    // allocated.
                    var tagId = tagResource.Id.ToTagCanonicalId()?.TagId.Value ?? queryExecutor.AllocateId<Tag, string>();
                    var name = tagResource.Name.Trim();
                    tagSet.AddTag(tagId, name, tagResource.Description?.Trim(), tagResource.Color?.Trim(), tagResource.SortOrder);
                }
            }
            catch (FormatException ex)
            {
                logger.Information(ex, "{Message}", ex.Message);
                throw new AggregateDomainException([ex.Message]);
            }
            catch (ArgumentException ex)
            {
                logger.Information(ex, "{Message}", ex.Message);
                throw new AggregateDomainException([ex.Message]);
            }

            // If no order was given, for example three tags all at 0, they become 0, 1, 2 in input
            // order. An empty tag list passes All and is left unchanged.
            if (tagSet.Tags.All(x => x.SortOrder == 0))
                tagSet.Tags.Do((tag, index) => tag.SortOrder = index).Done();

            // The check runs only after every tag has been added, so two resources carrying the
            // same id fail here.
            if (tagSet.Tags.Select(t => t.Id).Distinct().Count() != tagSet.Tags.Count)
                throw new DomainException("Duplicate Tag IDs found.");
        }
    }
}
