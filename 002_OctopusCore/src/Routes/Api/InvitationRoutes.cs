/*
 * Builds API routes for listing user invitations and fetching one by id.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct InvitationRoutes
    {
        readonly RouteBuilder routeBuilder = default;

        public InvitationRoutes()
        {
        }

        public string Index => routeBuilder.RouteForApi("users/invitations");

        public string Get => routeBuilder.RouteForApi("users/invitations/{id}");
    }
}
