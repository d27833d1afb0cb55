/*
 * Provides invitation routes with mixed scoping: loading an invitation by ID and creating a new
 * one through the shared load and create helpers.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class InvitationsNancyModule : OctopusNancyModule
    {
        public InvitationsNancyModule()
            : base(RouteScoping.Mixed)
        {
            Get["/users/invitations/{id}"] = () => this.Load<Invitation, InvitationResource>()
                .WithDescription("Gets an existing invitation by ID.");

            // Create maps the posted InvitationResource onto a new Invitation model.
            Post["/users/invitations"] = () => this.Create<Invitation, InvitationResource>()
                .WithDescription("Invite a user to register.");
        }
    }
}
