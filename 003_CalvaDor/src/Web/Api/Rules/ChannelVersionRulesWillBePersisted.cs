/*
 * Rebuilds a channel's version rules from the incoming resource after mapping and before storing.
 * Each rule without an Id gets a new GUID, and its package list is converted to deployment action
 * package ids through the mapper. Packages come from ActionPackages when any are present,
 * otherwise from LegacyActions wrapped one per action, otherwise from an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Mapping;

namespace CalvaDor.Web.Api.Rules
{
    public class ChannelVersionRulesWillBePersisted : PersistenceRule<Channel, ChannelResource>
    {
        public override string Description => "";
        public IDeploymentActionPackageNameMapper DeploymentActionPackageNameMapper { get; set; }

        protected override void AfterMapBeforeStore(Channel model, ChannelResource resource, ISpecialRuleContext context)
        {
            base.AfterMapBeforeStore(model, resource, context);

            model.Rules.Clear();
            // The resource's rules fully replace the stored ones, so a rule missing from the
            // resource is dropped. A rule whose Id is null or whitespace gets a fresh GUID, while
            // existing Ids are kept.
            model.Rules =
                resource.Rules.Select(rule => new ChannelVersionRule(string.IsNullOrWhiteSpace(rule.Id) ? Guid.NewGuid().ToString() : rule.Id)
                {
                    VersionRange = rule.VersionRange,
                    Tag = rule.Tag,
                    DeploymentActionPackages = DeploymentActionPackageNameMapper.MapToIds(resource.ProjectId, GetVersionRulePackages(rule))
                }).ToList();
        }

        /// <summary>
        /// Legacy behaviour only allows a listing of actions, so map these into the new DeploymentActionPackages structure.
        /// If none of these fields are set, return an empty collection.
        /// </summary>
        static ICollection<DeploymentActionPackageResource> GetVersionRulePackages(ChannelVersionRuleResource rule)
        {
            if (rule.ActionPackages != null && rule.ActionPackages.Any()) return rule.ActionPackages;
            if (rule.LegacyActions != null && rule.LegacyActions.Any())
                return rule.LegacyActions.Select(a => new DeploymentActionPackageResource {DeploymentAction = a}).ToList();
            return new List<DeploymentActionPackageResource>();
        }
    }
}
