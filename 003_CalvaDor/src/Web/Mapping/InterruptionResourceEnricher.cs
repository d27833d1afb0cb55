/*
 * Fills the caller-specific fields of an interruption resource: whether it is pending, whether the
 * current principal holds responsibility or may take it, which teams may take it, and its links.
 * Eligibility follows one of two rules. If the interruption lists responsible teams, eligibility
 * is membership of those teams. Otherwise it is the InterruptionSubmit permission, checked in the
 * current space partition against the interruption's project, environment and tenant, and
 * teamSuggester supplies the teams that pass that same check.
 */
using System.Linq;
using ReferenceCollection = CalvaDor.MessageContracts.ReferenceCollection;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Mapping
{
    public class InterruptionResourceEnricher : Extensibility.HostServices.Mapping.IResourceEnricher<InterruptionResource, Interruption>
    {
        readonly IOctopusPrincipalInternal principal;
        readonly InterruptionRoutes interruptionRoutes;
        readonly UserRoutes userRoutes;
        readonly TeamSuggester teamSuggester;
        readonly ISpecificSpacePartition spacePartition;

        public InterruptionResourceEnricher(IOctopusPrincipalInternal principal, InterruptionRoutes interruptionRoutes, UserRoutes userRoutes, TeamSuggester teamSuggester, ISpecificSpacePartition spacePartition)
        {
            this.principal = principal;
            this.interruptionRoutes = interruptionRoutes;
            this.userRoutes = userRoutes;
            this.teamSuggester = teamSuggester;
            this.spacePartition = spacePartition;
        }

        public void EnrichResource(Interruption model, InterruptionResource resource)
        {
            // Any status other than Pending yields false.
            resource.IsPending = model.Status == InterruptionStatus.Pending;

            resource.HasResponsibility = model.ResponsibleUserId == principal.Id;

            if (model.ResponsibleTeamIds.Any()) 
            {
                resource.CanTakeResponsibility = principal.IsInAnyTeam(model.ResponsibleTeamIds);
                resource.ResponsibleTeamIds = model.ResponsibleTeamIds;
            }
            else
            {
                resource.CanTakeResponsibility = principal.LimitToSinglePartition(spacePartition).IsAuthorizedFor(Permission.InterruptionSubmit, model.ProjectId, model.EnvironmentId, model.TenantId);
                resource.ResponsibleTeamIds = new ReferenceCollection(TeamsWithPermissionsToSubmitInterruption(model).Select(t => t.Id));
            }
            
            // Self, Submit and Responsible links are always added, each template filled with
            // model.Id.
            resource.Links = LinkCollection.Self(UrlTemplate.Resolve(interruptionRoutes.Get, new {id = model.Id}))
                .Add("Submit", UrlTemplate.Resolve(interruptionRoutes.Submit, new {id = model.Id}))
                .Add("Responsible", UrlTemplate.Resolve(interruptionRoutes.Responsible, new {id = model.Id}));

            // A null, empty or whitespace-only responsible user id means nobody holds the
            // interruption, so no User link is added.
            if (!string.IsNullOrWhiteSpace(model.ResponsibleUserId))
            {
                resource.Links.Add("User", UrlTemplate.Resolve(userRoutes.Get, new {id = model.ResponsibleUserId }));
            }
        }

        /// <summary>
        /// Asks teamSuggester for teams whose principal, limited to this space partition, passes
        /// the same InterruptionSubmit check used for the current user.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Team> TeamsWithPermissionsToSubmitInterruption(Interruption interruption)
        {
            return teamSuggester.TeamsWhere(teamPrincipal => teamPrincipal.LimitToSinglePartition(spacePartition).IsAuthorizedFor(Permission.InterruptionSubmit, interruption.ProjectId, interruption.EnvironmentId, interruption.TenantId));
        }
    }
}
