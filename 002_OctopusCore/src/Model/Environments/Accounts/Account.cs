/*
 * Account is a persisted document for a named, slugged credential that belongs to one space. Name,
 * slug, space, type and data version are plain properties, while the description, the
 * type-specific details and the tenant mode live in the nested JsonColumn. Setting Details also
 * sets AccountType, and tenant links change only through ChangeTenantedDeploymentContext, which
 * checks the mode and the tenants together before writing anything. Variable contribution and
 * expansion are delegated to Details, and the expansion members do nothing unless Details
 * implements IExpandVariableForAccountDetails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Environments.Accounts
{
    [UniqueConstraint("AccountUniqueNamePerSpace", "This account name has already been used. Please choose a different name.", nameof(Name), nameof(SpaceId))]
    [UniqueConstraint("AccountSlugUnique", "An account with this slug already exists. Please choose a different slug.", nameof(SpaceId), nameof(Slug))]
    public class Account : IAmAnAccount, ICanChangeSlug, IHaveSlug, INamed, IDocument, ICanBePersisted, IId, IContributeVariables, IParticipateInTenantedDeployments, ILimitedToEnvironment, ICanChangeSpace, ICanBeFullTableCached, IHaveDataVersion, IExpandVariables, IContributeAuditFilterDocumentTypes
    {
        // Account IDs can be quite long with Azure Service Principals
        public const int MaxLengthOverride = 210;

        /// <summary>
        /// True only for a non-blank id of at most 210 characters that starts with one of the type
        /// keys plus a hyphen, so "token-7" passes and "machines-7" fails. The StartsWith check is
        /// case-sensitive: "Accounts-1" passes, but "accounts-1" matches neither "Accounts-" nor
        /// "account-".
        /// </summary>
        public static bool LooksLikeAnAccountId([NotNullWhen(true)] string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > MaxLengthOverride)
                return false;

            return AllPossibleDocumentIdPrefixesFromTheStartOfTime.Any(id.StartsWith);
        }

        /// <summary>
        /// Used by JSON deserialisation and chained by the public constructor, so the get-only
        /// collections and the JSON column exist before anything fills them.
        /// </summary>
        [JsonConstructor]
        protected Account()
        {
            Json = new JsonColumn();
            EnvironmentIds = new ReferenceCollection<DeploymentEnvironmentId>();
            TenantTags = new ReferenceCollection();
            TenantIds = new ReferenceCollection<TenantId>();
        }

        /// <summary>
        /// The id is stored as its raw string. A null description stays null, and any other
        /// description is trimmed.
        /// </summary>
        public Account(SpaceId spaceId, AccountId id, string name, string slug, string? description = null) : this()
        {
            SpaceId = spaceId;
            Id = id.Value;
            Name = name;
            // Slug is still null at this point, so ChangeSlug always validates the slug during
            // construction.
            ChangeSlug(slug);
            Description = description?.Trim();
        }

        protected JsonColumn Json { get; set; }

        public string Id { get; protected set; }
        public string Name { get; set; }

        [NotMapped]
        public string? Description
        {
            get => Json.Description;
            set => Json.Description = value;
        }

        public string Slug { get; protected set; }
        public SpaceId SpaceId { get; protected set; }
        [NotMapped]
        public AccountDetails Details
        {
            get => Json.Details;
            // AccountType is copied out of the details so the type can be read as a mapped
            // property without going through the JSON column.
            set
            {
                Json.Details = value;
                AccountType = value.AccountType;
            }
        }

        /// <summary>
        /// Only the Details setter assigns this outside of loading.
        /// </summary>
        public AccountType AccountType { get; protected set; }
        [ExcludeFromAuditDiff]
        public byte[]? DataVersion { get; protected set; }

        [AuditRelatedCollection]
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; }

        /// <summary>
        /// Custom implementation to determine V2 or V1 account behavior.
        ///
        /// Previously, there was no way to select V1 behavior, the behavior of this
        /// property depends on whether tenants are associated to the account.
        ///
        /// When V2 behavior is not explicitly required, we don't want to automatically 'upgrade'
        /// the behavior in all cases. If a space uses accounts with no Tenants associated, and then
        /// concurrently starts to use tenanted accounts, then V1 behavior will be maintained.
        /// </summary>
        [NotMapped]
        public TenantedDeploymentMode TenantedDeploymentParticipation
        {
            // An explicitly stored mode always wins. Without one, the mode is inferred from the
            // collections: any tenant id or tag gives Tenanted, and none gives Untenanted.
            get =>
                Json.TenantedDeploymentParticipation ?? ((TenantIds.Any() || TenantTags.Any())
                    ? TenantedDeploymentMode.Tenanted
                    : TenantedDeploymentMode.Untenanted);
            set => Json.TenantedDeploymentParticipation = value;
        }

        [AuditRelatedCollection]
        public ReferenceCollection<TenantId> TenantIds { get; }
        public ReferenceCollection TenantTags { get; }

        /// <summary>
        /// Changes the Tenant-based values of this account.
        /// Supports an explicit TenantedDeploymentMode to allow creating V1 style accounts, or where the mode can be inferred
        /// from the request.
        /// </summary>
        public void ChangeTenantedDeploymentContext(string? possibleTenantedDeploymentMode, TenantId[] tenantIds, string?[] tenantTags)
        {
            // A null or empty mode string leaves the default of Untenanted. Any other string is
            // parsed case-insensitively, and a string that does not parse throws.
            var tenantedDeploymentMode = TenantedDeploymentMode.Untenanted;

            if (!string.IsNullOrEmpty(possibleTenantedDeploymentMode) && !Enum.TryParse(possibleTenantedDeploymentMode, true, out tenantedDeploymentMode))
            {
                throw new DomainException(possibleTenantedDeploymentMode + " is not a valid Tenant mode for the account being created");
            }

            // Untenanted, whether requested or defaulted, is overridden whenever tenants or tags
            // are supplied. A stored mode that is null or Untenanted becomes Tenanted, and any
            // other stored mode is kept. For example, an account with no stored mode given one
            // tenant id and no mode string ends up Tenanted.
            if (tenantedDeploymentMode == TenantedDeploymentMode.Untenanted
                && (tenantIds.Any() || tenantTags.Any()))
            {
                tenantedDeploymentMode = Json.TenantedDeploymentParticipation is null or TenantedDeploymentMode.Untenanted
                    ? TenantedDeploymentMode.Tenanted
                    : TenantedDeploymentParticipation;
            }

            // This runs after the inference step, so it only rejects a Tenanted mode with empty
            // tenant and tag arrays. A tags array holding only nulls still counts as non-empty
            // here.
            if (tenantedDeploymentMode == TenantedDeploymentMode.Tenanted && !tenantIds.Any() && !tenantTags.Any())
            {
                throw new DomainException("You must associate this item with tenants to use Tenanted deployment mode. You can associate it with certain tenants directly, or use tenant tags to associate it indirectly with any matching tenants.");
            }

            // Writing the mode stores it explicitly, so from now on the getter stops inferring it.
            // Nothing is changed before this point, so a thrown DomainException leaves the account
            // as it was.
            TenantedDeploymentParticipation = tenantedDeploymentMode;
            TenantIds.ReplaceAll(tenantIds);
            TenantTags.ReplaceAll(tenantTags);
        }
        /// <summary>
        /// An unchanged slug returns without being validated again. Otherwise Ensure.SlugIsValid
        /// runs before the assignment, so an invalid slug keeps the old one.
        /// </summary>
        [MemberNotNull(nameof(Slug))]
        public void ChangeSlug(string slug)
        {
            if (Slug == slug)
            {
                return;
            }

            Ensure.SlugIsValid(slug);
            Slug = slug;
        }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Adds the id, name and type variables first, then every variable the details contribute.
        /// </summary>
        public virtual void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Account.Id, Id);
            variables.Add(SpecialVariables.Account.Name, Name);
            variables.Add(SpecialVariables.Account.AccountType, Details.AccountType.ToString());

            foreach (var variable in Details.ContributeVariables())
            {
                // Each detail variable gets a fresh Guid as its id, so repeated calls produce
                // different ids for the same values.
                variables.Add(new VariableDeclaration(Guid.NewGuid().ToString(), variable.Name, variable.Value, variable.Type));
            }
        }

        public bool ExpandsVariableType(VariableType variableType)
        {
            // False whenever the details do not implement the expansion interface.
            return Details is IExpandVariableForAccountDetails expand && expand.ExpandsVariableType == variableType;
        }

        /// <summary>
        /// The account's own Id is passed along, so the details decide using both this account and
        /// the referenced entity.
        /// </summary>
        public bool CanExpand(string referencedEntityId)
            => Details is IExpandVariableForAccountDetails expand && expand.CanExpand(Id, referencedEntityId);

        public IReadOnlyList<(string PropertyName, bool IsSensitive)> GetVariableReferencePropertiesToExpand(VariableType variableType)
        {
            // The result is materialised into an array. Details without expansion support give an
            // empty list.
            if (Details is IExpandVariableForAccountDetails expand)
                return expand.GetVariableReferencePropertiesToExpand(variableType).ToArray();
            return Array.Empty<(string PropertyName, bool IsSensitive)>();
        }

        public IEnumerable<VariableDeclaration> ExpandVariable(VariableDeclaration variableDeclaration)
        {
            // Details without expansion support expand to nothing.
            if (Details is not IExpandVariableForAccountDetails expand)
                return Enumerable.Empty<VariableDeclaration>();

            // The contract Variable carries only name, value and type, so scope and description
            // are copied back from the source declaration onto each expanded result.
            var original = new CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables.Variable(variableDeclaration.Name, variableDeclaration.Value, variableDeclaration.Type);
            return Details.ExpandVariable(original).Select(v => new VariableDeclaration(v.Name, v.Value, v.Type, variableDeclaration.Scope, variableDeclaration.Description));
        }

        /// <summary>
        /// Kept out of serialisation. These keys also supply the id prefixes that
        /// LooksLikeAnAccountId checks.
        /// </summary>
        [JsonIgnore]
        public static string[] AuditFilterDocumentTypeKeys { get; } =
            [
                "account",
                "Accounts",
                "amazonwebservicesaccount",
                "azureserviceprincipal",
                "azuresubscription",
                "sshkeypair",
                "token",
                "usernamepassword"
            ];

        /// <summary>
        /// Built once from the keys, with "token" becoming "token-". Static initialisers run in
        /// declaration order, so the keys above must stay declared before this property.
        /// </summary>
        static IReadOnlyList<string> AllPossibleDocumentIdPrefixesFromTheStartOfTime { get; } =
            AuditFilterDocumentTypeKeys.Select(k => $"{k}-").ToArray();

        /// <summary>
        /// Details is marked non-null with null!, so it has to be assigned through the Details
        /// setter or by deserialisation before it is read.
        /// </summary>
        public class JsonColumn
        {
            public string? Description { get; set; }
            public AccountDetails Details { get; set; } = null!;
            /// <summary>
            /// Nullable because existing Accounts did not have this property and concrete deserialisation will pass them as null
            /// </summary>
            public TenantedDeploymentMode? TenantedDeploymentParticipation { get; set; }
        }
    }
}
