using Octopus.Core.Features.TagSets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// Edit is unrestricted in the conventional rule, so TargetTagSetEditRestriction alone decides
    /// edits.
    /// </summary>
    public class TagSetRestrictionDefinition : SpaceDocumentRestrictionDefinition<TagSet, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<TagSet, string> restrictionBuilder)
        {
            // Both rules apply, so creating and deleting still need TagSetCreate and TagSetDelete.
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention.ViewIsUnrestricted()
                                                .EditIsUnrestricted()
                                                .Create(Permission.TagSetCreate)
                                                .Delete(Permission.TagSetDelete),
                                            scoping => scoping.NotScoped())
                .And()
                .AddCustomRestriction<TargetTagSetEditRestriction>();
        }
    }

    /// <summary>
    /// This was added because while the feature toggle is enabled, if a user does not have edit tag set permissions
    /// then they would be unable to convert a tag set to include target scope in the UI because the edit endpoint is
    /// hit to perform the 'conversion'. As this is not intended for anything other than this purpose (at the moment),
    /// adding in an exception here to permit those with edit permission for target to convert the tag set to such as
    /// long as the feature toggle is enabled.
    ///
    /// Installation scripts amongst other things also need to be able to edit tag sets that will be used for target
    /// tagging, hence the added permission option here for users with machine/deploymentprocess/projectedit.
    /// </summary>
    [PermissionSurfaceAreaCheck]
    public class TargetTagSetEditRestriction : SpaceDocumentRestriction<TagSet>
    {
        readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;

        public TargetTagSetEditRestriction(TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
        {
            this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
        }

        public override RestrictionResult CanUpdate(TagSet model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // TagSetEdit allows every edit, whatever the scopes of the tag set.
            var baseResult = principal.HasPermission(Permission.TagSetEdit);
            if (baseResult.IsAllowed)
            {
                return baseResult;
            }

            // Only a tag set that includes the Target scope, and only while the toggle is on, can
            // be edited with ProcessEdit or MachineEdit instead.
            if (model.Scopes.Contains(TagSetScopes.Target) && targetTagSetsFeatureToggle.IsEnabled)
            {
                return principal.HasPermission(Permission.ProcessEdit)
                    .Or(() => principal.HasPermission(Permission.MachineEdit));
            }

            // This still carries the denial from the missing TagSetEdit.
            return baseResult;
        }
    }
}
