/*
 * Before a tag set is mapped, works out which of its existing tag ids are being removed and looks
 * for references to each in several kinds of documents. If any are found, it vetoes with a message
 * grouped by document kind. Otherwise it strips the removed ids from dashboard configurations that
 * include them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Nevermore;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TagsInUseCannotBeDeleted : PersistenceRule<TagSet, TagSetResource>
    {
        public override string Description => "You cannot delete tags in use.";

        public IRelationalTransaction Transaction { get; set; }

        protected override void BeforeMap(TagSet model, TagSetResource resource, ISpecialRuleContext context)
        {
            IList<string> tagIdsToRemove;
            // A null resource means the whole set is going away, so every existing tag counts as
            // removed.
            if (resource == null)
            {
                // All existing tags must be removed.
                tagIdsToRemove = model.Tags.Select(x => x.Id).ToList();
            }
            else
            {
                var tagsInChange = resource.Tags.Select(t => t.Id).ToList();
                // These are ids present on the stored model but absent from the submitted
                // resource.
                tagIdsToRemove = model.Tags.Select(t => t.Id).Except(tagsInChange).ToList();
            }

            // Each veto is a pair of document kind and item name; the lookups in GetVetos run
            // here, when ToList enumerates them.
            var vetos = tagIdsToRemove.SelectMany(GetVetos).ToList();
            if (vetos.Any())
            {
                // Names are grouped by kind, with at most three distinct names per kind. Two
                // tenants A and B plus one deployment process give "Tenants including: A, B.
                // Deployment processes." The process has no selector, so its name is null and
                // "including" is left out.
                var errors = vetos.GroupBy(l => l.Item1).Select(x => new
                {
                    x.Key,
                    Text = x.Select(y => y.Item2).Distinct().Take(3).ToList()
                }).Select(x => x.Key + (x.Text.Any(y => y != null)
                        ? " including: " + string.Join(", ", x.Text)
                        : "") + "."
                );

                var error = "A tag you have attempted to remove is in use in: " + string.Join(" ", errors);
                context.VetoResponse = ErrorResponse.BadRequest(error);
            }
            else
            {
                // Tags are only cleaned out of dashboards when no veto was raised.
                tagIdsToRemove.ToList().ForEach(RemoveTag);
            }
        }

        IEnumerable<Tuple<string, string>> GetVetos(string tagId)
        {
            // Each lookup is deferred and runs only when the combined sequence is enumerated.
            return new List<Func<IEnumerable<Tuple<string, string>>>>
            {
                () => GetUses<Tenant>("Tenants", tagId, x => x.Name),
                () => GetUses<Core.Model.Machines.DeploymentTargets.DeploymentTarget>("Machines", tagId, x => x.Name),
                () => GetUses<Core.Model.Environments.Accounts.Account>("Accounts", tagId, x => x.Name),
                () => GetUses<DeploymentProcess>("Deployment processes", tagId, query: "[RelatedDocumentIds] LIKE @tagId AND [IsFrozen] = 0"),
                () => GetUses<VariableSet>("Variable sets", tagId, query: "[RelatedDocumentIds] LIKE @tagId"),
                () => GetUses<Channel>("Channels", tagId, x => x.Name),
                () => GetUses<Core.Model.Certificate>("Certificates", tagId, x => x.Name)
            }.SelectMany(x => x());
        }

        /// <summary>
        /// Without an explicit query, matches are looked for in the TenantTags column. When no
        /// selector is given, the name is null.
        /// </summary>
        IEnumerable<Tuple<string, string>> GetUses<T>(
            string name,
            string tagId,
            Func<T, string> selector = null,
            string query = "[TenantTags] LIKE @tagId")
            where T : class, IId
        {
            // At most three matching documents are fetched per kind for each tag.
            var items = Transaction.Query<T>().Where(query).LikePipedParameter("tagId", tagId).ToList(0, 3);
            foreach (var item in items)
            {
                yield return Tuple.Create(name, selector?.Invoke(item));
            }
        }

        void RemoveTag(string tagId)
        {
            // Dashboard configurations are the only documents updated when tags are removed.
            var configs = Transaction.Query<DashboardConfiguration>()
                .Where("[IncludedTenantTags] LIKE @tagId")
                .LikePipedParameter("tagId", tagId)
                .ToList();
            RemoveTagFromDocument(configs, config => config.IncludedTenantTags, tagId);
        }

        void RemoveTagFromDocument<TDocument>(IEnumerable<TDocument> documents,
            Func<TDocument, ReferenceCollection> tagLocation, string tagId) where TDocument : class, IDocument
        {
            foreach (var document in documents)
            {
                // Each matching document has the tag id removed and is written back in the same
                // transaction.
                tagLocation(document).Remove(tagId);
                Transaction.Update(document);
            }
        }
    }
}
