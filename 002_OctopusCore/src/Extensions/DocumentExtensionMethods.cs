/*
 * Filters queryable and in-memory sequences of documents, runbooks and project triggers, and most
 * overloads hand back the source unchanged when the filter value is null, empty or blank, so
 * callers can chain them without checks. Queryable overloads build expressions for the query
 * provider, while the in-memory name filters compare with ordinal ignore-case rules. A weak table
 * attaches metadata to document instances without holding them in memory, and a final check throws
 * when a loaded list lacks any requested id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Runbooks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.TinyTypes;

namespace Octopus.Core.Extensions
{
    public static class DocumentExtensionMethods
    {
        /// <summary>
        /// Unlike the overloads below, this one always applies the filter, even when the collection
        /// is empty.
        /// </summary>
        public static IQueryable<T> FilterByIds<T>(this IQueryable<T> items, ReferenceCollection ids) where T : IId
        {
            return items.Where(i => ids.Contains(i.Id));
        }

        public static IQueryable<T> FilterByRunbookIds<T>(this IQueryable<T> query, RunbookId[] runbookIds)
            where T : class, IHaveRunbookId
        {
            if (runbookIds != null && runbookIds.Any())
            {
                // The projection is deferred and captured by the expression, so the provider
                // enumerates it only when the query runs.
                var ids = runbookIds.Select(id => id.Value);
                return query.Where(r => ids.Contains(r.RunbookId));
            }

            return query;
        }

        public static IQueryable<Octopus.Core.Model.Projects.Runbook> FilterByRunbookIds(this IQueryable<Octopus.Core.Model.Projects.Runbook> query, RunbookId[] runbookIds)
        {
            // Runbooks are keyed by RunbookIdentifier; the requested ids are database ids. A null or
            // empty id list means no filter, as above.
            if (runbookIds != null && runbookIds.Any())
            {
                // ToList converts every id once up front, so the query compares against a concrete
                // list of identifiers.
                var ids = runbookIds.Select(id => (RunbookIdentifier)new RunbookDatabaseId(id.Value)).ToList();
                return query.Where(r => ids.Contains(r.Id));
            }

            return query;
        }

        public static IQueryable<Octopus.Core.Model.Projects.Runbook> FilterByProjectIds(this IQueryable<Octopus.Core.Model.Projects.Runbook> query, CalvaDor.MessageContracts.Features.Projects.ProjectId[] projectIds)
        {
            // A null or empty id list means no filter, as for the runbook ids.
            if (projectIds != null && projectIds.Any())
                return query.Where(r => projectIds.Contains(r.ProjectId));

            return query;
        }

        public static IEnumerable<Octopus.Core.Model.Projects.ProjectTrigger.ProjectTrigger> FilterByRunbookTags(
            this IEnumerable<Octopus.Core.Model.Projects.ProjectTrigger.ProjectTrigger> triggers, TagCanonicalId[] runbookTags)
        {
            // A null or empty tag list means no filter.
            if (runbookTags == null || !runbookTags.Any())
                return triggers;
            // Triggers whose action is not a runbook trigger action, or whose tags are null, are
            // dropped whenever tags are requested.
            return triggers.Where(trigger => trigger.Action is Octopus.Core.Model.Projects.ProjectTrigger.IRunbookTriggerAction runbookAction
                                                          && runbookAction.RunbookTags != null
                                                          && runbookAction.RunbookTags.Any(t => runbookTags.Contains(t)));
        }

        public static IEnumerable<Octopus.Core.Model.Projects.Runbook> FilterByRunbookTags(this IEnumerable<Octopus.Core.Model.Projects.Runbook> runbooks, IReadOnlyCollection<TagCanonicalId> runbookTags)
        {
            // Blank and whitespace values are discarded first, so ["", " ", "x"] filters on "x"
            // alone, and a list of only blanks applies no filter; a null collection is not guarded
            // here.
            var validTags = runbookTags.Select(tag => tag.Value).Where(tag => !string.IsNullOrWhiteSpace(tag)).ToArray();
            if (!validTags.Any())
            {
                return runbooks;
            }
            // Keeps a runbook if any of its tag ids matches a requested value exactly, with
            // case-sensitive comparison.
            return runbooks.Where(r => r.Tags.Any(t => validTags.Contains(t.TagId)));
        }

        public static IEnumerable<Octopus.Core.Model.Projects.Runbook> FilterByExcludedRunbookTags(this IEnumerable<Octopus.Core.Model.Projects.Runbook> runbooks, IReadOnlyCollection<TagCanonicalId> excludedTags)
        {
            var validTags = excludedTags.Select(tag => tag.Value).Where(tag => !string.IsNullOrWhiteSpace(tag)).ToArray();
            if (!validTags.Any())
            {
                return runbooks;
            }
            // Drops every runbook carrying at least one excluded tag; runbooks with no tags are
            // always kept.
            return runbooks.Where(r => !r.Tags.Any(t => validTags.Contains(t.TagId)));
        }

        /// <summary>
        /// Unwraps the tiny-type ids to strings and delegates to the string overload, which picks
        /// the comparison.
        /// </summary>
        public static IQueryable<T> FilterByIds<T, TTinyType>(this IQueryable<T> items, TTinyType[] ids) where T : IId where TTinyType : TinyType<string>
        {
            if (ids.IsNullOrEmpty())
                return items;

            var strIds = ids.Select(x => x.Value).ToArray();

            return items.FilterByIds(strIds);
        }

        public static IQueryable<T> FilterByIds<T>(this IQueryable<T> items, IReadOnlyCollection<string> ids)
            where T : IId
        {
            if (ids.IsNullOrEmpty())
                return items;

            // Outside Entity Framework, for example on an in-memory sequence, ids match ignoring
            // case; for EntityQueryable a plain Contains is kept so the provider can translate it,
            // leaving case handling to the database.
            if (items is not EntityQueryable<T>)
                return items.Where(i => ids.Contains(i.Id, StringComparer.OrdinalIgnoreCase));

            return items.Where(i => ids.Contains(i.Id));
        }

        public static IQueryable<T> FilterByIdCsv<T>(this IQueryable<T> items, string csv) where T : IId
        {
            var ids = StringExtensionMethods.SplitCsv(csv);
            // An empty split result means no filter.
            if (ids.Count != 0)
                return items.Where(i => ids.Contains(i.Id));
            return items;
        }

        public static IEnumerable<T> FilterByPartialName<T>(this IEnumerable<T> items, string partialName)
            where T : INamed
        {
            // Whitespace-only input means no filter; otherwise a case-insensitive substring match,
            // so "web" matches "MyWebApp".
            return string.IsNullOrWhiteSpace(partialName)
                ? items
                : items.Where(i => i.Name.IndexOf(partialName, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static IQueryable<T> FilterByPartialName<T>(this IQueryable<T> query, string partialName) where T : INamed
        {
            return string.IsNullOrWhiteSpace(partialName)
                ? query
                : query.Where(x => x.Name.Contains(partialName));
        }

        public static IEnumerable<T> FilterByName<T>(this IEnumerable<T> items, string name)
            where T : INamed
        {
            // IsNullOrEmpty rather than IsNullOrWhiteSpace, so a name of " " still filters, unlike
            // the partial-name filters.
            return string.IsNullOrEmpty(name)
                ? items
                : items.Where(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public static IQueryable<T> FilterByName<T>(this IQueryable<T> query, string name) where T : INamed
        {
            return string.IsNullOrEmpty(name)
                ? query
                : query.Where(x => x.Name == name);
        }

        /// <summary>
        /// Keys are held weakly and compared by reference, so an entry disappears once its document
        /// is collected.
        /// </summary>
        static readonly ConditionalWeakTable<object, OctopusDocumentMetadata> MetadataTable =
            new ConditionalWeakTable<object, OctopusDocumentMetadata>();

        public static OctopusDocumentMetadata GetMetadata<TDocument>(this TDocument document)
            where TDocument : class
        {
            // The first call for an instance creates the metadata; later calls return that same
            // object, while an equal but distinct copy gets its own.
            return MetadataTable.GetOrCreateValue(document);
        }

        public static void EnsureAllRequestedDocumentsWereFound<TDocument, TKey>(this IReadOnlyList<TDocument> documents, IEnumerable<TKey> requiredIds)
            where TDocument : class, IId<TKey>
        {
            // Except also removes duplicates: required [A, B, B, C] with only A loaded gives [B,
            // C], and the exception lists "B, C".
            var missingIds = requiredIds.Except(documents.Select(document => document.Id)).ToArray();
            if (missingIds.Any())
                throw new EntityNotFoundException("The following resources were not found: " + string.Join(", ", missingIds)).WithEntityIds(missingIds);
        }
    }
}
