/*
 * Creates a user from a posted UserResource. The body is bound and validated, the reserved name is
 * refused, and the user store makes the account. The reply is 201 with the new resource and a
 * Location header that points at its Self link. Validation errors, the reserved name and store
 * failures each return 400.
 */
using System;
using System.Linq.Expressions;
using Nancy;
using Nancy.Extensions;
using Octopus.Core.Resources;
using Octopus.Data;
using Octopus.Data.Storage.User;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Api.Actions
{
    public class UserCreateAction : CustomActionResponder<UserCreateAction>
    {
        private readonly IUserStore userStore;

        public UserCreateAction(IUserStore userStore)
        {
            this.userStore = userStore;
        }

        protected override Response Execute()
        {
            var userResource = this.BindAndValidate<UserResource>();
            if (!this.ModelValidationResult.IsValid)
            {
                return ErrorResponse.BadRequest(this.ModelValidationResult);
            }

            // The comparison ignores case, so "Guest" and "GUEST" are refused too.
            if (userResource.Username.Equals("guest", StringComparison.OrdinalIgnoreCase))
            {
                var error = $"'{userResource.Username}' username is reserved and can't be used to create new users.";
                return ErrorResponse.BadRequest(error);
            }

            var result = userStore.Create(
                userResource.Username,
                userResource.DisplayName,
                userResource.EmailAddress,
                password: userResource.Password,
                isService: userResource.IsService);

            if (!result.Succeeded)
            {
                // The store's own failure reason is passed back to the caller unchanged.
                return ErrorResponse.BadRequest(result.FailureReason);
            }

            var resource = ResourceMapper.ConvertTo<UserResource>(result.User, ResourceMapperMode.ApiResource);
            // The Location header is the resource's Self link turned into a full path for this
            // request.
            return Response.AsOctopusJson(resource, HttpStatusCode.Created)
                .WithHeader("Location", Context.ToFullPath(resource.Link("Self")));
        }
    }
}
