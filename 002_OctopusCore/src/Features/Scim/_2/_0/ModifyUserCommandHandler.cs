/*
 * Applies a SCIM patch request to one stored user and returns the resulting SCIM user. HandleCore
 * loads the user, finds or creates the identity record for the calling provider, and seeds an
 * internal modify command from the existing user. It then routes each patch operation by its
 * top-level attribute to a helper that edits the command, the provider identity, or both. The
 * identity object is shared by reference with the command's identity array, so claim edits made by
 * the helpers travel with the command. The command is sent through the mediator only after every
 * operation has been accepted, and the response is built from the user the mediator returns.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Features.Scim.Metrics;
using Octopus.Core.Features.Users;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Scim._2._0
{
    using ModifyUserResponse = Octopus.Core.Features.Scim._2._0.MessageContracts.ModifyUserResponse;
    using ModifyUserCommand = Octopus.Core.Features.Scim._2._0.MessageContracts.ModifyUserCommand;
    internal class ModifyUserCommandHandler : ScimHandleCommand<ModifyUserCommand, ModifyUserResponse>
    {
        private IMediator mediator;
        private IDocumentStore<Model.Users.User, UserId> userDocumentStore;
        private IScimApiMetricCollector apiMetricCollector;

        /// <summary>
        /// Compared with the path's top-level attribute by the switch in HandleCore, which matches
        /// strings ordinally, so "UserName" or "Emails" fall to the unsupported branch.
        /// </summary>
        private const string AttributeUserName = "userName";
        private const string AttributeDisplayName = "displayName";
        private const string AttributeEmails = "emails";
        private const string AttributeActive = "active";
        private const string AttributeExternalId = "externalId";

        public ModifyUserCommandHandler(IMediator mediator, IDocumentStore<Model.Users.User, UserId> userDocumentStore, IScimProviderConfiguration scimProviderConfiguration, IScimApiMetricCollector apiMetricCollector)
            : base(scimProviderConfiguration)
        {
            this.mediator = mediator;
            this.userDocumentStore = userDocumentStore;
            this.apiMetricCollector = apiMetricCollector;
        }

        public override async Task<ModifyUserResponse> HandleCore(ModifyUserCommand request, CancellationToken cancellationToken)
        {
            // Counted before any validation, so requests that later fail are included.
            apiMetricCollector.IncrementModifyRequestCount();

            var user = await userDocumentStore.GetAsync(request.UserId, cancellationToken);
            // A separate list, so a newly created identity can be appended without altering the
            // loaded user's own collection.
            var identities = user.Identities.ToList();

            var identityProviderName = request.IdentityProvider.Value;
            // SingleOrDefault throws if the user holds more than one identity with this provider
            // name; when there is none it yields null, which the next step handles.
            var identity = identities.SingleOrDefault(i => i.IdentityProviderName == identityProviderName);

            if (identity == null)
            {
                identity = new Octopus.Data.Model.User.Identity(identityProviderName);
                identities.Add(identity);
            }

            var modifyUserCommand = ModifyUserInternalCommand.FromExistingUser(user);
            // Replaces the identities copied from the user so the array includes any identity
            // added above; the helpers later change that same identity object in place.
            modifyUserCommand.Identities = identities.ToArray();

            var operations = request.ToPathBasedPatchOperations();

            // An empty operation list is rejected with 400 before anything is changed.
            if (operations.Length == 0)
            {
                throw new ScimException("At least one Operation is required.", HttpStatusCode.BadRequest, ScimErrorType.InvalidValue);
            }

            foreach (var operation in operations)
            {
                if (operation.Path == null)
                {
                    throw new ScimException("The Path property is currently required for all operations", HttpStatusCode.BadRequest, ScimErrorType.InvalidSyntax);
                }

                // Each helper returns false for an operation type it does not accept. Operations
                // run in request order, so two operations on the same attribute leave the later
                // value; replace active "true" followed by replace active "false" sends IsActive
                // false.
                var supported = operation.Path.Attribute switch
                {
                    AttributeUserName => TryPatchRequiredSingleValueAttribute<string>(operation, modifyUserCommand, identity, ReplaceUserName),
                    AttributeDisplayName => TryPatchRequiredSingleValueAttribute<string>(operation, modifyUserCommand, identity, ReplaceDisplayName),
                    AttributeEmails => TryPatchEmails(operation, modifyUserCommand, identity),
                    AttributeActive => TryPatchRequiredSingleValueAttribute<string>(operation, modifyUserCommand, identity, ReplaceIsActive),
                    AttributeExternalId => TryPatchOptionalSingleValueAttribute<string>(operation, modifyUserCommand, identity, ReplaceExternalId),
                    _ => false,
                };

                if (!supported)
                {
                    // Thrown on the first unsupported operation, so the mediator call below is
                    // never reached and the edits made to the command so far are not submitted.
                    throw new NotSupportedException($"The attribute '{operation.Path.Attribute}' and operation '{operation.Op}' is not supported.");
                }
            }
            Octopus.Data.Model.User.IUser createdUser;

            try
            {
                createdUser = await mediator.Do<ModifyUserInternalCommand, Octopus.Data.Model.User.IUser>(modifyUserCommand, cancellationToken);
            }
            catch (DomainException ex) when (ex.Message.StartsWith("This username has already been taken") || ex.Message.StartsWith("A user with a matching external login already exists."))
            {
                // Only the two message prefixes in the filter become 409 with the uniqueness type;
                // any other DomainException propagates unchanged.
                throw new ScimException(ex.Message, HttpStatusCode.Conflict, ScimErrorType.Uniqueness);
            }

            var scimMeta = new ScimMeta(ScimUser.ResourceType, createdUser.Created, createdUser.LastModified, ScimV2Uris.User(request.IdentityProvider, createdUser.Id.Value));

            var emails = createdUser.GetScimEmails();
            var response = new ModifyUserResponse(createdUser.Id.Value.ToString(), createdUser.Username, scimMeta)
            {
                DisplayName = createdUser.DisplayName,
                Active = createdUser.IsActive,
                ExternalId = createdUser.GetScimExternalId(request.IdentityProvider),
                Emails = emails
            };

            return response;
        }

        /// <summary>
        /// Accepts only Replace; Add or Remove return false, which HandleCore turns into
        /// NotSupportedException. Otherwise it defers to the optional variant for filter rejection
        /// and value extraction.
        /// </summary>
        private static bool TryPatchRequiredSingleValueAttribute<T>(PatchOperation operation, ModifyUserInternalCommand modifyUserCommand, Octopus.Data.Model.User.Identity providerIdentity, Func<ModifyUserInternalCommand, Octopus.Data.Model.User.Identity, T, bool> replaceValue)
        {
            var op = operation.Op;

            if (op is not OperationType.Replace)
            {
                return false;
            }

            return TryPatchOptionalSingleValueAttribute<T>(operation, modifyUserCommand, providerIdentity, (command, i, v) => replaceValue(command, i, v));
        }

        private static bool TryPatchOptionalSingleValueAttribute<T>(PatchOperation operation, ModifyUserInternalCommand modifyUserCommand, Octopus.Data.Model.User.Identity identity, Func<ModifyUserInternalCommand, Octopus.Data.Model.User.Identity, T, bool> replaceValue)
        {
            // A filtered path on a single-valued attribute raises an exception rather than
            // returning false.
            if (operation.Path?.Filter != null)
            {
                throw new InvalidScimFilterException($"The filter '{operation.Path.Filter}' is not supported.");
            }

            // Remove passes default(T), which is null for string, so the replace delegate clears
            // the value; other operations must carry a value of type T.
            var value = operation.Op == OperationType.Remove
                ? default
                : operation.GetRequiredValueAs<T>();

            return replaceValue(modifyUserCommand, identity, value);
        }

        private static bool ReplaceExternalId(ModifyUserInternalCommand _, Octopus.Data.Model.User.Identity providerIdentity, string externalId)
        {
            // Reached with null on Remove, because externalId goes through the optional path,
            // which allows Remove.
            providerIdentity.SetScimExternalId(externalId);

            return true;
        }

        private bool ReplaceIsActive(ModifyUserInternalCommand modifyUserCommand, Octopus.Data.Model.User.Identity identity, string isActive)
        {
            // Convert.ToBoolean accepts "true" or "false" in any case and throws FormatException
            // for other text such as "yes".
            modifyUserCommand.IsActive = Convert.ToBoolean(isActive);

            return true;
        }

        private static bool TryPatchEmails(PatchOperation operation, ModifyUserInternalCommand modifyUserCommand, Octopus.Data.Model.User.Identity providerIdentity)
        {
            string type = null;
            // Only a filter of the form type eq <value> sets active and fills type; with no filter
            // the result is false. For example, emails[type eq "work"] gives active true and type
            // "work".
            var active = operation.Path?.Filter?.IsAttributeEqualityComparison("type", out type) ?? false;

            if (active)
            {
                // This is the only supported value type with Okta and Azure AD
                if (!string.Equals(type, "work", StringComparison.OrdinalIgnoreCase))
                {
                    // Operations aimed at a non-work email type are reported as supported but
                    // change nothing.
                    return true;
                }
            }
            else if (operation.Path?.Filter != null)
            {
                // Any filter that is not an equality test on type is rejected.
                throw new InvalidScimFilterException($"The filter '{operation.Path.Filter}' is not supported.");
            }

            // Remove clears the address by passing null; Add and Replace need a string value.
            var newEmailAddress = operation.Op == OperationType.Remove
                ? null
                : operation.GetRequiredValueAs<string>();

            // Operation is required with this attribute
            switch (operation.Op)
            {
                case OperationType.Add:
                case OperationType.Remove:
                case OperationType.Replace:
                    // Add is handled the same way as Replace: the command's single EmailAddress
                    // and the identity's email claim are both overwritten.
                    modifyUserCommand.EmailAddress = newEmailAddress;
                    ReplaceEmailAddress(providerIdentity, newEmailAddress);

                    return true;
                default:
                    // Any other operation type makes HandleCore throw NotSupportedException.
                    return false;
            }

        }

        /// <summary>
        /// Writes the value as an identifying "email" claim on the provider identity; Remove
        /// reaches here with null.
        /// </summary>
        private static void ReplaceEmailAddress(Octopus.Data.Model.User.Identity providerIdentity, string newEmailAddress)
        {
            // As per the RFC7644, an add operation "The target location specified by a multi-valued attribute selection path is not equal to a value selector or specifies an attribute that does not exist, the server SHALL add a new attribute value to the attribute."
            // this means that we need to handle client add E-mail attribute both when it exists and when it doesn't
            providerIdentity.MergeClaim(
                key: "email",
                value: newEmailAddress,
                isIdentifyingClaim: true
            );
        }

        /// <summary>
        /// Updates the "dn" claim and the command's display name together, so both carry the same
        /// value.
        /// </summary>
        private static bool ReplaceDisplayName(ModifyUserInternalCommand modifyUserInternalCommand, Octopus.Data.Model.User.Identity providerIdentity, string newDisplayName)
        {
            // As per the RFC7644, an add operation "The target location specified by a multi-valued attribute selection path is not equal to a value selector or specifies an attribute that does not exist, the server SHALL add a new attribute value to the attribute."
            // this means that we need to handle client add displayName attribute both when it exists and when it doesn't
            providerIdentity.ChangeClaim(
                claimType: "dn",
                newValue: newDisplayName
            );

            modifyUserInternalCommand.DisplayName = newDisplayName;
            return true;
        }

        /// <summary>
        /// Only the command changes; the identity parameter is not used for user names.
        /// </summary>
        private static bool ReplaceUserName(ModifyUserInternalCommand modifyUserCommand, Octopus.Data.Model.User.Identity _, string newUserName)
        {
            modifyUserCommand.Username = newUserName;
            return true;
        }
    }
}
