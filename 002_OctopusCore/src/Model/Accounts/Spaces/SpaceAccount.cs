/*
 * An account that belongs to a space and can be limited to environments and tenants. The
 * participation mode, tenant ids and tenant tags change together through
 * ChangeTenantedDeploymentContext, which settles the mode and rejects tenanted mode when there are
 * no tenants. ChangeTenantIds reuses that method with the current mode and tags. Export copies the
 * account's state into SpaceAccountExport. Import rebuilds an account through a private
 * constructor that runs the base validation and the tenant rule again.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NodaTime;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Time;

namespace Octopus.Core.Model.Accounts.Spaces;

[Table("Account", Schema = "Space")]

[UniqueConstraint("AccountUniqueNamePerSpace", "This account name has already been used. Please choose a different name.", "Name", "SpaceId")]
[UniqueConstraint("AccountSlugUnique", "An account with this slug already exists. Please choose a different slug.", "SpaceId", "Slug")]
public class SpaceAccount : Account, ILimitedToEnvironment, ICanChangeSpace, IMayHaveSpace, ICanBeFullTableCached<string>, IHaveDataVersion, IContributeAuditFilterDocumentTypes, IExportable<SpaceAccount, SpaceAccountExport>
{
    /// <summary>
    /// The upper length used by LooksLikeAnAccountId; longer strings are rejected before any prefix
    /// test.
    /// </summary>
    public const int MaxLengthOverride = 210;

    public static bool LooksLikeAnAccountId([NotNullWhen(true)] string? id)
    {
        // Null, whitespace or over 210 characters gives false; otherwise the id must start,
        // case-sensitively, with a key plus a dash: "Accounts-1" and "token-7" match, but
        // "accounts-1" does not, because the list holds "account-" and "Accounts-".
        if (string.IsNullOrWhiteSpace(id) || id.Length > MaxLengthOverride) return false;
        return AllPossibleDocumentIdPrefixesFromTheStartOfTime.Any(id.StartsWith);
    }

    protected SpaceAccount(SpaceId spaceId, string id, string name, string slug, AccountDetails details)
        : this(spaceId, id.ToAccountId(), name, slug, details)
    {
    }

    public SpaceAccount(SpaceId spaceId, AccountId id, string name, string slug, AccountDetails details)
        : base(id, name, slug, details)
    {
        SpaceId = spaceId;
        // The collections start empty, so they are never null after construction; the
        // participation mode stays at its enum default until a tenant change.
        EnvironmentIds = ReadOnlyReferenceCollectionBuilder.CreateGenericCollection<DeploymentEnvironmentId>();
        TenantTags = ReadOnlyReferenceCollectionBuilder.CreateStringCollection();
        TenantIds = ReadOnlyReferenceCollectionBuilder.CreateGenericCollection<TenantId>();
    }

    public SpaceId SpaceId { get; private set; }

    public TenantedDeploymentMode TenantedDeploymentParticipation { get; private set; }

    [AuditRelatedCollection]
    public ReadOnlyReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; private set; }

    ReadOnlyReferenceCollection<DeploymentEnvironmentId> ILimitedToEnvironment.EnvironmentIds => EnvironmentIds.ToReadOnlyReferenceCollection();

    [AuditRelatedCollection]
    public ReadOnlyReferenceCollection<TenantId> TenantIds { get; protected set; }

    public ReadOnlyReferenceCollection TenantTags { get; protected set; }

    public void ChangeTenantedDeploymentContext(string possibleTenantedDeploymentMode, TenantId[] tenantIds, string[] tenantTagIds)
    {
        var deploymentMode = default(TenantedDeploymentMode);
        // A null or empty mode keeps the enum default; any other text must parse
        // case-insensitively, so "tenanted" gives Tenanted, and text that does not parse throws
        // DomainException.
        if (!string.IsNullOrEmpty(possibleTenantedDeploymentMode) && !Enum.TryParse(possibleTenantedDeploymentMode, true, out deploymentMode))
            throw new DomainException($"{possibleTenantedDeploymentMode} is not a valid Tenant mode for the account being created");

        ChangeTenantedDeploymentContext(deploymentMode, tenantIds, tenantTagIds);
    }

    [MemberNotNull(nameof(TenantIds))]
    [MemberNotNull(nameof(TenantTags))]
    public void ChangeTenantedDeploymentContext(TenantedDeploymentMode tenantedDeploymentMode, IReadOnlyCollection<TenantId> tenantIds, IReadOnlyCollection<string> tenantTagIds)
    {
        // Untenanted mode is not kept when tenant ids or tags are given. If the account is
        // currently Untenanted it becomes Tenanted, and otherwise its current mode is kept. For
        // example, with the current mode Untenanted, the call (Untenanted, [one tenant], [])
        // stores Tenanted.
        if (tenantedDeploymentMode == TenantedDeploymentMode.Untenanted)
        {
            if (tenantIds.Any() || tenantTagIds.Any())
                tenantedDeploymentMode = TenantedDeploymentParticipation == TenantedDeploymentMode.Untenanted
                    ? TenantedDeploymentMode.Tenanted
                    : TenantedDeploymentParticipation;
        }
        // This check runs after that adjustment, so Tenanted with both lists empty always throws,
        // and because it throws before the assignments, no field changes.
        if (tenantedDeploymentMode == TenantedDeploymentMode.Tenanted && !tenantIds.Any() && !tenantTagIds.Any())
            throw new DomainException(
                "You must associate this item with tenants to use Tenanted deployment mode. " +
                "You can associate it with certain tenants directly, or use tenant tags to associate it indirectly with any matching tenants.");

        TenantedDeploymentParticipation = tenantedDeploymentMode;
        TenantIds = tenantIds.ToReadOnlyReferenceCollection();
        TenantTags = tenantTagIds.ToReadOnlyReferenceCollection();
    }

    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [MemberNotNull(nameof(EnvironmentIds))]
    public void ChangeEnvironmentIds(IReadOnlyCollection<DeploymentEnvironmentId> environmentIds)
    {
        EnvironmentIds = environmentIds.ToReadOnlyReferenceCollection();
    }

    public void ChangeTenantIds(IReadOnlyCollection<TenantId> tenantIds)
    {
        // This keeps the current mode and tags, so with mode Tenanted and no tags, passing an
        // empty tenant list throws DomainException.
        ChangeTenantedDeploymentContext(TenantedDeploymentParticipation, tenantIds, TenantTags);
    }

    private SpaceAccount(SpaceAccountExport input) : base(input.Id.ToAccountId(), input.Name, input.Slug, input.Details)
    {
        // Description, SpaceId and AccountType are assigned directly, which skips
        // ChangeDescription's trim and length check; AccountType replaces the value derived from
        // Details in the base constructor.
        Description = input.Description;
        SpaceId = input.SpaceId;
        AccountType = input.AccountType;

        // The mode is set before the call below so that call's Untenanted fallback reads the
        // imported mode and not the default.
        TenantedDeploymentParticipation = input.TenantedDeploymentParticipation;
        ChangeEnvironmentIds(input.EnvironmentIds);

        // This runs the tenant rule again, so an export that is Tenanted with no tenant ids or
        // tags fails to import with DomainException.
        ChangeTenantedDeploymentContext(input.TenantedDeploymentParticipation, input.TenantIds, input.TenantTags);
        LastModified = input.LastModified;
    }

    public static SpaceAccount Import(SpaceAccountExport other)
    {
        return new SpaceAccount(other);
    }

    public SpaceAccountExport Export()
    {
        return new SpaceAccountExport(this);
    }

    /// <summary>
    /// These keys are also the source of the account id prefixes below, so adding a key lets ids
    /// with that prefix pass LooksLikeAnAccountId.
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
        "usernamepassword",
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below
    /// AuditFilterDocumentTypeKeys or it would read null; each key gets a trailing dash, so "token"
    /// becomes "token-".
    /// </summary>
    private static IReadOnlyList<string> AllPossibleDocumentIdPrefixesFromTheStartOfTime { get; } = AuditFilterDocumentTypeKeys.Select(k => $"{k}-").ToArray();
}
