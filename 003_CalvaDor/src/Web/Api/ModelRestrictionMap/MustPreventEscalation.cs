/*
 * Blocks invitations that would give invited users more power than the inviter holds, both on
 * create and when invitations are listed. PreventEscalation runs two passes over the invitation's
 * AddToTeamIds. First, the inviter must hold TeamEdit for each space those teams belong to. Then
 * no team may carry AdministerSystem unless the inviter has it at system level. The view filter
 * adds no SQL condition and instead applies the same check to each loaded invitation through the
 * delegate passed in.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class MustPreventEscalation : Restriction<Invitation>
    {
        /// <summary>
        /// Resolves each target team into a principal, so the second pass can see what permissions
        /// joining that team would grant.
        /// </summary>
        readonly IOctopusPrincipalLoader principalLoader;

        public MustPreventEscalation(IOctopusPrincipalLoader principalLoader)
        {
            this.principalLoader = principalLoader;
        }

        public override RestrictionResult CanCreate(Invitation model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return PreventEscalation(model, principal, queryExecutor);
        }

        public override Maybe<IRestrictionFilter<Invitation>> CanViewFilters
        {
            get { return new UserInviteViewRestrictionFilter(PreventEscalation).AsSome<IRestrictionFilter<Invitation>>(); }
        }

        /// <summary>
        /// Returns the first veto it finds. An invitation with no AddToTeamIds skips both loops and
        /// is allowed.
        /// </summary>
        RestrictionResult PreventEscalation(Invitation model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Teams are loaded with an all-permissions executor, so the inviter's own view rights
            // do not hide any team from the check. An invitation without a SpaceId searches system
            // teams only. Otherwise it searches that space plus system. Distinct means each space
            // is checked once, however many teams share it.
            foreach (var teamSpace in queryExecutor.AsUserWithAllPermissions()
                .ForSpaceContext(model.SpaceId == null ? SpacePartitionsDefinition.SystemOnly() : SpacePartitionsDefinition.SpecificSpaceAndSystem(model.SpaceId))
                .Load<Team>(model.AddToTeamIds)
                .ToList()
                .Select(t => t.SpaceId)
                .Distinct())
            {
                // A team with no SpaceId is a system team, so TeamEdit is checked on the root
                // principal at system level. Space teams use the principal as passed in.
                var principalToUse = teamSpace == null ? principal.GetRootPrincipal().LimitToSinglePartition(SystemPartition.Instance) : principal;
                var permissionCheck = principalToUse.HasPermission(Permission.TeamEdit);
                if (permissionCheck.IsVetoed)
                    return permissionCheck;
            }

            foreach (var teamId in model.AddToTeamIds)
            {
                // The team's effective permissions are read at system level, which matches how the
                // inviter's AdministerSystem is read below.
                var principalForTeam = principalLoader.GetPrincipalForTeam(teamId, new AuthenticationSourceDescriptor(nameof(MustPreventEscalation)))
                    .LimitToSinglePartition(SystemPartition.Instance);

                // Example: a team grants AdministerSystem and the inviter lacks it, so the invite
                // is vetoed. If the inviter also holds AdministerSystem, the loop moves to the
                // next team.
                if (principalForTeam.HasPermission(Permission.AdministerSystem).IsAllowed &&
                    !principal.GetRootPrincipal().LimitToSinglePartition(SystemPartition.Instance).HasPermission(Permission.AdministerSystem).IsAllowed)
                {
                    return global::Octopus.Core.Security.Permissions.RestrictionResult.Veto(Permission.AdministerSystem);
                }
            }
            return global::Octopus.Core.Security.Permissions.RestrictionResult.Allow();
        }

        class UserInviteViewRestrictionFilter : IRestrictionFilter<Invitation>
        {
            private readonly Func<Invitation, ISinglePartitionPrincipal, IOctopusQueryExecutor, RestrictionResult> preventEscalation;

            public UserInviteViewRestrictionFilter(Func<Invitation, ISinglePartitionPrincipal, IOctopusQueryExecutor, RestrictionResult> preventEscalation)
            {
                this.preventEscalation = preventEscalation;
            }

            /// <summary>
            /// Throws NotSupportedException unless the principal has RunSystem. Otherwise it
            /// returns an empty condition, so filtering falls entirely to ShouldInclude for each
            /// row.
            /// </summary>
            public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
            {
                if (!((IAuthorizingPrincipal)principal).HasPermission(Permission.RunSystem).IsAuthorized)
                {
                    throw new NotSupportedException("This action is only supported when the principal has RunSystem permission.");
                }
                return string.Empty;
            }

            /// <summary>
            /// Applies the same escalation check used on create, so a principal cannot list
            /// invitations it could not have created.
            /// </summary>
            public RestrictionResult ShouldInclude(Invitation model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return preventEscalation(model, principal, queryExecutor);
            }
        }
    }
}
