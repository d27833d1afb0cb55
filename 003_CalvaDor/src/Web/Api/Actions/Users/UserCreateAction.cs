using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using FluentValidation;
using FluentValidation.Results;
using Nancy;
using Nancy.Extensions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Repositories;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.CoreUtilities;
using Octopus.Data;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.OctopusBinarySerialisation;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserCreateAction : CustomActionResponder<UserCreateAction>
    {
        /// <summary>
        /// Success is reported as 201 Created, not 200.
        /// </summary>
        private static readonly OctopusJsonRegistration<UserResource> UserRegistration = RegisterReturnedResponse<UserResource>(HttpStatusCode.Created);
        private static readonly BadRequestRegistration NoRequestBody = RegisterBadRequest("No request body was supplied.");
        private static readonly InvalidModelRegistration InvalidModelRegistration = RegisterInvalidModel("Model is invalid.");
        private static readonly BadRequestRegistration DuplicateIdentity = RegisterBadRequest("You cannot add multiple logins for the same identity provider.");
        private static readonly BadRequestRegistration ReservedUsername = RegisterBadRequest("Username is reserved and can't be used to create new users.");
        private static readonly BadRequestRegistration UserCreateFailed = RegisterBadRequest("User creation failed.");
        private static readonly BadRequestRegistration badRequestRegistration = RegisterBadRequest("Model validation failed.");
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IOctopusUserStore userStore;
        private readonly IEnumerable<ICanMatchExternalUser> externalUserMatchers;
        private readonly IEnumerable<IDocumentValidator> validators;

        public UserCreateAction(IOctopusRelationalTransaction transaction,
            IOctopusUserStore userStore,
            IEnumerable<ICanMatchExternalUser> externalUserMatchers,
            IEnumerable<IDocumentValidator> validators)
        {
            this.transaction = transaction;
            this.userStore = userStore;
            this.externalUserMatchers = externalUserMatchers;
            this.validators = validators;
        }

        protected override Permission? ActionLevelPermission => Permission.UserEdit;

        protected override IResponseProvider ExecuteRegistered()
        {
            // BindAndValidate yields an optional value, and None means no body could be bound.
            var bindToResource = BindAndValidate<UserResource>();
            if (bindToResource.None())
            {
                return NoRequestBody.Response();
            }

            // ReSharper disable PossibleMultipleEnumeration
            var model = bindToResource.Value;
            if (!ModelValidationResult.IsValid)
            {
                return InvalidModelRegistration.Response(ModelValidationResult);
            }

            // The check ignores case, so "Guest" and "GUEST" are rejected too.
            if (model.Username.Equals("guest", StringComparison.OrdinalIgnoreCase))
            {
                return ReservedUsername.Response($"'{model.Username}' username is reserved and can't be used to create new users.");
            }

            // The injected document validators run only after the binding-level validation has
            // passed.
            var validationResult = this.ValidateModel(validators, model);
            if (!validationResult.IsValid)
            {
                return badRequestRegistration.Response(validationResult);
            }

            // Compares every pair of posted identities, skipping an entry paired with itself by
            // reference. Two entries that name the same provider, even with different details, are
            // rejected.
            if (model.Identities.Any(i => model.Identities.Any(x => !ReferenceEquals(i, x) && i.IdentityProviderName == x.IdentityProviderName)))
                return DuplicateIdentity.Response();

            // A one-minute token bounds both the external matcher calls and the store's Create
            // call.
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
            {
                //If there are any identities then they were explictly set and we will not try and match any
                var identities = model.Identities.Any()
                    ? model.Identities.Select(i => i.ToIdentity()).ToArray()
                    : externalUserMatchers.Select(x => x.Match(model.Username, cts.Token))
                        .Where(x => x != null).ToArray();

                var result = userStore.Create(transaction, model.Username, model.DisplayName, model.EmailAddress, cts.Token, null, identities, model.IsService, model.Password);
                transaction.Commit();

                // A failed create returns the store's own failure reason as the bad-request
                // message.
                if (!result.Succeeded)
                {
                    return UserCreateFailed.Response(result.FailureReason);
                }

                var userResource = ResourceMapper.ConvertTo<UserResource>(result.User, ResourceMapperMode.Obfuscate);

                // The Location header is the resource's Self link, made into a full URL by
                // Context.ToFullPath.
                return UserRegistration.ReturnOctopusJson(this, userResource)
                    .WithHeader("Location", Context.ToFullPath(userResource.Link("Self")));
            }

            // ReSharper restore PossibleMultipleEnumeration
        }
    }
}
