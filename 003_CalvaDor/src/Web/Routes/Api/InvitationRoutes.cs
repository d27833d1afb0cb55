/*
 * Builds user invitation routes through MixedScopeRoutes, which needs no space partition.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class InvitationRoutes : MixedScopeRoutes
    {
        public string Index => Route("users/invitations");
        public string Get => Route("users/invitations/{id}");
    }
}
