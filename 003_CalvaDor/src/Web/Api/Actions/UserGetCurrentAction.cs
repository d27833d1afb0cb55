/*
 * Returns the calling user's own resource. The reply is 401 with the same message when there is no
 * principal, when no user record is stored for its id, or when that user is inactive.
 */
using System.Linq.Expressions;
using Nancy;
using Octopus.Core.Model.Users;
using Octopus.Data;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Actions
{
    public class UserGetCurrentAction : CustomActionResponder<UserGetCurrentAction>
    {
        private readonly Nevermore.IRelationalTransaction transaction;
        
        public UserGetCurrentAction(Nevermore.IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Response Execute()
        {
            if (OctopusPrincipal == null)
            {
                const string reason = "You must be logged in to request this resource or provide a valid API key. Your account may have been disabled, please contact your Octopus administrator.";
                return ErrorResponse.Unauthorized(Request, reason);
            }

            // A principal alone is not enough. The stored record is loaded so that a missing or
            // inactive user also gets 401 and not their data.
            var user = transaction.Load<User>(OctopusPrincipal.Id);
            if (user == null ||  (!user.IsActive))
            {
                const string reason = "You must be logged in to request this resource or provide a valid API key. Your account may have been disabled, please contact your Octopus administrator.";
                return ErrorResponse.Unauthorized(Request, reason);
            }
            var resource = ResourceMapper.ConvertTo<UserResource>(user, ResourceMapperMode.ApiResource);
            return Response.AsOctopusJson(resource, HttpStatusCode.OK);
        }
    }
}
