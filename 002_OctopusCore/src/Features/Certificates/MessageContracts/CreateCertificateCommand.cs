/*
 * Message contract for creating a certificate in a space from supplied certificate data, with an
 * optional password and notes and optional scoping to environments, tenants and tenant tags. The
 * public constructor sets only the space, name and data. The three reference collections start
 * empty rather than null, so they can be enumerated without null checks. MaxLength limits Notes to
 * 10240 characters.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class CreateCertificateCommand : ICommand<CreateCertificateCommand, CreateCertificateResponse>, ISpaceScoped
{
    [Optional] public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();
    [Optional] public ReferenceCollection<TenantId> TenantIds { get; set; } = new();
    [Optional] public ReferenceCollection TenantTags { get; set; } = new();

    protected CreateCertificateCommand() { }

    public CreateCertificateCommand(SpaceId spaceId, string name, SensitiveValue certificateData)
    {
        SpaceId = spaceId;
        Name = name;
        CertificateData = certificateData;
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Required, Name] public string Name { get; set; }
    [Optional, MaxLength(10240)] public string? Notes { get; set; }
    [Required] public SensitiveValue CertificateData { get; set; }
    [Optional] public SensitiveValue? Password { get; set; }

    /// <summary>
    /// Nullable, so an omitted mode can be told apart from an explicit Untenanted choice.
    /// </summary>
    [Optional] public TenantedDeploymentMode? TenantedDeploymentParticipation { get; set; }
}
