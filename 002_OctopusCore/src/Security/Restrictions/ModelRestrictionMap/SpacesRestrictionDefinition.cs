/*
 * Controls who may see and change Space documents. SpacesRestrictionDefinition hands everything to
 * SpaceRestriction, which starts from the usual SpaceView, SpaceEdit, SpaceCreate and SpaceDelete
 * conventions and then widens two of them. A principal without SpaceView can still see each space
 * in which it holds any permission, and a principal without SpaceEdit can still update a space
 * where it has the space manager role. Both widenings switch the principal into one space at a
 * time, so deciding which spaces are visible walks every space partition. SpaceRestrictionFilter
 * applies the view rule twice: once as a query expression and once as a per-document check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.RelationalStorage;
using System.Linq.Expressions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// Uses a single custom restriction instead of builder conventions, because the view and update
    /// rules below need per-space lookups.
    /// </summary>
    public class SpacesRestrictionDefinition : SystemDocumentRestrictionDefinition<Space, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<Space, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<SpaceRestriction>();
        }
    }

    /// <summary>
    /// Convention-based restriction for Space documents whose view and update results fall back to
    /// what the principal can do inside individual spaces.
    /// </summary>
    public class SpaceRestriction : SystemPartitionConventionBasedRestriction<Octopus.Core.Model.Spaces.Space, string>
    {
        /// <summary>
        /// Source of the space partitions that SpacesWhereUserCanHasAccess walks to find the spaces
        /// a principal can use.
        /// </summary>
        readonly ISpacePartitionsFactory spacePartitionsFactory;

        public SpaceRestriction(ISpacePartitionsFactory spacePartitionsFactory)
        {
            this.spacePartitionsFactory = spacePartitionsFactory;

            // Sets the base conventions that the base checks and the overrides below consult; the
            // veto messages quote these same conventions.
            ConfigurePermissions(conventions => conventions.View(Permission.SpaceView)
                                                           .Edit(Permission.SpaceEdit)
                                                           .Create(Permission.SpaceCreate)
                                                           .Delete(Permission.SpaceDelete));
        }

        /// <summary>
        /// A new filter is built on each access. It wraps the base permission filter together with
        /// the per-space fallback and the current view permission.
        /// </summary>
        public override IRestrictionFilter<Space, ISystemPartitionPrincipal> CanViewFilters => new SpaceRestrictionFilter(base.CanViewFilters, SpacesWhereUserCanHasAccess, Conventions.ViewConvention.GetPermission());

        public override RestrictionResult CanViewDocumentType(ISystemPartitionPrincipal principal)
        {
            // An allowed base result is returned as it is; only a refusal leads to the wider check
            // below.
            var baseCheck = base.CanViewDocumentType(principal);

            if (!baseCheck.IsAllowed)
            {
                //allow user to see spaces they have access to
                return CanAccessDataWithinAtLeastOneSpace(principal);
            }

            return baseCheck;
        }

        /// <summary>
        /// Checks SpaceDelete directly on the principal instead of going through the base class, so
        /// deleting gets none of the per-space widening that viewing and updating get.
        /// </summary>
        public override RestrictionResult CanDeleteDocumentType(ISystemPartitionPrincipal principal)
        {
            return principal.HasPermission(Core.Resources.Permission.SpaceDelete);
        }

        public override RestrictionResult CanUpdate(Space model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // If the base check allows the update, that result is returned at once and the space
            // manager lookup is skipped.
            var baseCanUpdate = base.CanUpdate(model, principal, queryExecutor);

            if (baseCanUpdate.IsAllowed)
                return baseCanUpdate;

            // Converts the document id into a space id, so the principal can be looked at as it
            // stands inside that space.
            var spaceId = model.Id.ToSpaceId();

            // Compares the principal against the role id string exactly as written, as it is seen
            // inside this space.
            bool IsUserSpaceManager() => principal.SwitchToSpacePrincipal(spaceId).IsInRole("userroles-spacemanager");

            // Example: a user without SpaceEdit but with the space manager role in the edited
            // space is allowed; the same user editing any other space is vetoed.
            return IsUserSpaceManager()
                ? RestrictionResult.Allow()
                : RestrictionResult.Veto($"You have to have either {Conventions.EditConvention} permission or be a space owner.");
        }

        RestrictionResult CanAccessDataWithinAtLeastOneSpace(ISystemPartitionPrincipal principal)
        {
            // Any() stops the lazy enumeration at the first space that matches, so this check
            // usually does not visit every partition.
            return SpacesWhereUserCanHasAccess(principal).Any()
                ? RestrictionResult.Allow()
                : RestrictionResult.Veto($"You have to have either {Conventions.ViewConvention} permission or access to the data within at least one space.");
        }

        /// <summary>
        /// Lazily yields each space in which the principal, switched into that space, holds at
        /// least one permission. A caller that enumerates the whole sequence pays for one
        /// permission check per space.
        /// </summary>
        IEnumerable<Space> SpacesWhereUserCanHasAccess(ISystemPartitionPrincipal principal)
        {
            // OfType keeps only the specific-space partitions from the all-spaces definition,
            // since those are the ones that expose SpaceId and Space.
            var allSpaces = spacePartitionsFactory.FromSpacePartitionsDefinition(SpacePartitionsDefinition.AllSpaces()).All().OfType<ISpecificSpacePartition>();
            foreach (var space in allSpaces)
            {
                if (principal.SwitchToSpacePrincipal(space.SpaceId).HasAnyPermissions())
                    yield return space.Space;
            }
        }

        /// <summary>
        /// Filters lists of spaces. Holders of the system view permission defer to the base filter;
        /// everyone else sees only the spaces in which they hold some permission.
        /// </summary>
        class SpaceRestrictionFilter : ISystemPartitionRestrictionFilter<Space>
        {
            readonly IRestrictionFilter<Space, ISystemPartitionPrincipal> permissionBasedFilter;
            /// <summary>
            /// Despite its name, this delegate returns Space documents, not ids; the filter takes
            /// the Id from each one itself.
            /// </summary>
            readonly Func<ISystemPartitionPrincipal, IEnumerable<Space>> getIdsOfSpacesWhereUserCanAccessData;
            readonly Core.Resources.Permission viewPermission;

            public SpaceRestrictionFilter(IRestrictionFilter<Space, ISystemPartitionPrincipal> permissionBasedFilter,
                Func<ISystemPartitionPrincipal, IEnumerable<Space>> getIdsOfSpacesWhereUserCanAccessData,
                Core.Resources.Permission viewPermission)
            {
                this.permissionBasedFilter = permissionBasedFilter;
                this.getIdsOfSpacesWhereUserCanAccessData = getIdsOfSpacesWhereUserCanAccessData;
                this.viewPermission = viewPermission;
            }

            public Expression<Func<Space, bool>> CreateExpressionFilterConditionFor(ISystemPartitionPrincipal principal, IQueryFactory queryFactory)
            {
                // Principals with the view permission get the base filter's expression, or
                // MatchAll when there is no base filter.
                if (principal.HasSystemPermission(viewPermission).IsAuthorized)
                {
                    return permissionBasedFilter?.CreateExpressionFilterConditionFor(principal, queryFactory) ?? RestrictionExpressions.MatchAll<Space>();
                }

                // ToList runs the partition walk once, so the expression captures a fixed list and
                // does not re-enumerate the lazy sequence when it is evaluated.
                var accessibleSpaceIds = getIdsOfSpacesWhereUserCanAccessData(principal).Select(s => s.Id).ToList();

                // An empty list becomes MatchNone instead of a Contains over nothing. Example:
                // permissions in Spaces-1 and Spaces-3 give an expression that matches only those
                // two ids.
                if (!accessibleSpaceIds.Any())
                    return RestrictionExpressions.MatchNone<Space>();

                return space => accessibleSpaceIds.Contains(space.Id);
            }

            public RestrictionResult ShouldInclude(Space model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                // For a principal with the view permission, an allowed base result, or no base
                // filter at all, includes the space. A base refusal falls through to the per-space
                // test instead of vetoing outright.
                if (principal.HasSystemPermission(viewPermission).IsAuthorized)
                {
                    var shouldIncludeFromPermissionBased = permissionBasedFilter?.ShouldInclude(model, principal, queryExecutor) ?? RestrictionResult.Allow();

                    if (shouldIncludeFromPermissionBased.IsAllowed)
                        return shouldIncludeFromPermissionBased;
                }

                var spaceId = model.Id.ToSpaceId();

                // The model passes only when the principal holds some permission inside this
                // particular space, which matches the id list the expression filter builds.
                if (!principal.SwitchToSpacePrincipal(spaceId).HasAnyPermissions())
                {
                    return RestrictionResult.Veto($"You have to have either {viewPermission} permission or access to the data within at least one space.");
                }

                return RestrictionResult.Allow();
            }
        }
    }
}
