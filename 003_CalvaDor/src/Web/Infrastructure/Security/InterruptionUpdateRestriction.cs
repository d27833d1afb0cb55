/*
 * Decides whether a principal may update an interruption. Holders of AdministerSystem always pass;
 * everyone else takes one of two paths, depending on whether the interruption names responsible
 * teams. CaptureUnmodifiedData must run before CanUpdate, so the store can return the responsible
 * user as it was before the change. That earlier value tells a reassignment apart from a submit.
 * Both paths require the caller to be the responsible user and to hold permissions scoped to the
 * interruption's project, environment and tenant.
 */
using System;
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class InterruptionUpdateRestriction : Restriction<Interruption>, IDocumentPermissions
    {
        /// <summary>
        /// Keyed by interruption id; it yields the ResponsibleUserId captured through
        /// ResposibleUserDataGetter.
        /// </summary>
        private readonly RestrictionDataModificationStore<Interruption, string, ResposibleUserDataGetter> dataModificationStore;

        public InterruptionUpdateRestriction(RestrictionDataModificationStore<Interruption, string, ResposibleUserDataGetter> dataModificationStore)
            : base()
        {
            this.dataModificationStore = dataModificationStore;
        }

        public override void CaptureUnmodifiedData(Interruption model)
        {
            dataModificationStore.KeepUnmodifiedDataFor(model);
        }

        public override RestrictionResult CanUpdate(Interruption interruption, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            if (principal.HasPermission(Permission.AdministerSystem).IsAuthorized)
                return RestrictionResult.Allow();
            // An empty team list is treated the same as null and takes the no-teams path.
            if (interruption.ResponsibleTeamIds != null && interruption.ResponsibleTeamIds.Any())
                return CanUpdateWhenHasResponsibleTeams(interruption, principal, queryExecutor);
            return CanUpdateWhenDoesNotHaveResponsibleTeams(interruption, principal, queryExecutor);
        }

        RestrictionResult CanUpdateWhenHasResponsibleTeams(Interruption interruption, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var memberships = principal.GetTeams();

            // Team ids are compared ignoring case, so "Teams-1" and "teams-1" count as the same
            // team.
            bool isMemberOfATeamThatCanInterrupt = interruption.ResponsibleTeamIds.Any(team =>
                memberships.Contains(team, StringComparer.OrdinalIgnoreCase));

            string unmodifiedResponsibleUser = dataModificationStore.GetUnmodifiedDataFor(interruption.Id, queryExecutor);

            // On this path only InterruptionViewSubmitResponsible is checked; team membership is
            // required in place of InterruptionSubmit.
            RestrictionResult AssertHasInterruptionSubmitResponsible(string notResponsibleMessage)
            {
                if (interruption.ResponsibleUserId == principal.Id)
                {
                    var authResult = principal.CheckAuthorizedFor(Permission.InterruptionViewSubmitResponsible, interruption.ProjectId, interruption.EnvironmentId, interruption.TenantId);
                    if (!authResult.IsAuthorized)
                    {
                        return RestrictionResult.Veto(Permission.InterruptionViewSubmitResponsible, authResult.HelpText);
                    }

                    return RestrictionResult.Allow();
                }
                return RestrictionResult.Veto(notResponsibleMessage);
            }

            if (isMemberOfATeamThatCanInterrupt)
            {
                // Both branches run the same check and differ only in the veto message: a changed
                // responsible user reads as an assignment error, an unchanged one as a submit
                // error.
                if (interruption.ResponsibleUserId != unmodifiedResponsibleUser)
                {
                    return AssertHasInterruptionSubmitResponsible("You cannot assign an interruption to someone other than yourself");
                }

                return AssertHasInterruptionSubmitResponsible("You cannot submit this as you are not the responsible user");
            }
            return RestrictionResult.Veto("You cannot modify this interruption as you do not appear to be in any of the teams with permissions to do so");
        }

        RestrictionResult CanUpdateWhenDoesNotHaveResponsibleTeams(Interruption interruption, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            RestrictionResult CanUpdateResponsibleUser()
            {
                if (interruption.ResponsibleUserId != principal.Id)
                    return RestrictionResult.Veto("You cannot assign an interruption to someone other than yourself");

                return AssertHasInterruptionSubmitAndInterruptionViewSubmitResponsible();
            }

            RestrictionResult CanSubmitInterruption()
            {
                if (interruption.ResponsibleUserId != principal.Id)
                    return RestrictionResult.Veto("You cannot submit this as you are not the responsible user");

                return AssertHasInterruptionSubmitAndInterruptionViewSubmitResponsible();
            }

            RestrictionResult AssertHasInterruptionSubmitAndInterruptionViewSubmitResponsible()
            {
                // InterruptionSubmit is checked first, so when both permissions are missing the
                // veto names InterruptionSubmit.
                foreach (var permission in new[]
                                             {
                                                 Permission.InterruptionSubmit, Permission.InterruptionViewSubmitResponsible
                                             })
                {
                    var authResult = principal.CheckAuthorizedFor(permission, interruption.ProjectId, interruption.EnvironmentId, interruption.TenantId);
                    if (!authResult.IsAuthorized)
                    {
                        return RestrictionResult.Veto(permission, authResult.HelpText);
                    }
                }

                return RestrictionResult.Allow();
            }

            string unmodifiedResponsibleUser = dataModificationStore.GetUnmodifiedDataFor(interruption.Id, queryExecutor);
            // A changed responsible user means the caller is taking the interruption, e.g. null
            // before and the caller's id now; an unchanged one means a submit. Both require the
            // caller to be the current responsible user.
            return interruption.ResponsibleUserId != unmodifiedResponsibleUser ? CanUpdateResponsibleUser() : CanSubmitInterruption();
        }

        /// <summary>
        /// Reports the two interruption permissions this restriction consults; the AdministerSystem
        /// bypass is not listed.
        /// </summary>
        public Permission[] GetPermissions()
        {
            return new Permission[] { Permission.InterruptionSubmit, Permission.InterruptionViewSubmitResponsible };
        }

        public Type Type => typeof(Interruption);
    }
}
