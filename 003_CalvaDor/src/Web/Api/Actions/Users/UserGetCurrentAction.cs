/*
 * Returns the calling user as a full-depth UserResource, answering unauthorized when there is no
 * principal or when its user record is absent or inactive.
 */
using Nancy;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserGetCurrentAction : CustomActionResponder<UserGetCurrentAction>
    {
        readonly IRelationalTransaction transaction;

        public UserGetCurrentAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            if (OctopusPrincipal == null)
                return ErrorResponse.Unauthorized(Request);

            var user = transaction.Load<User>(OctopusPrincipal.Id);
            // An inactive account is refused even though its principal was authenticated, so a
            // disabled user cannot read their own record.
            if (user == null || !user.IsActive)
                return ErrorResponse.Unauthorized(Request);

            var resource = ResourceMapper.ConvertTo<UserResource>(user, ResourceMapperMode.FullDepth);
            return Response.AsOctopusJson(resource);
        }
    }
}
