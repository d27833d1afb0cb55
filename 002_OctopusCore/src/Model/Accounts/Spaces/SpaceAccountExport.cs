/*
 * A flat export model for SpaceAccount with settable properties. The parameterless constructor
 * marked for Newtonsoft.Json builds an empty instance to deserialize into. The other constructor
 * copies every field from a live account, including its tenant and environment references, its
 * last-modified time and its data version. SpaceAccount.Import takes this model back through
 * SpaceAccount's private constructor, where the name, slug, details type and tenant rule are
 * checked again.
 */
using Octopus.Core.Model.Tenants;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Time;

namespace Octopus.Core.Model.Accounts.Spaces;

[IsExportModelFor(typeof(SpaceAccount))]
public class SpaceAccountExport
{
    [Newtonsoft.Json.JsonConstructor]
    public SpaceAccountExport()
    {
    }

    public SpaceAccountExport(SpaceAccount input)
    {
        Id = input.Id;
        Name = input.Name;
        Description = input.Description;
        Slug = input.Slug;
        SpaceId = input.SpaceId;
        Details = input.Details;
        AccountType = input.AccountType;

        // The read-only collections on the account are converted to ReferenceCollection, the
        // settable type this model exposes.
        EnvironmentIds = input.EnvironmentIds.ToReferenceCollection();
        TenantedDeploymentParticipation = input.TenantedDeploymentParticipation;
        TenantIds = input.TenantIds.ToReferenceCollection();
        TenantTags = input.TenantTags.ToReferenceCollection();
        LastModified = input.LastModified;
        // ToArray gives the export its own copy of the version bytes; a null version stays null,
        // and the "!" only silences the nullability warning.
        DataVersion = input.DataVersion?.ToArray()!;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public string Slug { get; set; }

    public SpaceId SpaceId { get; set; }
    public AccountDetails Details { get; set; }
    public AccountType AccountType { get; set; }
    public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; }
    public TenantedDeploymentMode TenantedDeploymentParticipation { get; set; }
    public ReferenceCollection<TenantId> TenantIds { get; set; }
    public ReferenceCollection TenantTags { get; set; }
    public DateTimeOffset LastModified { get; set; }
    public byte[] DataVersion { get; set; }
}
