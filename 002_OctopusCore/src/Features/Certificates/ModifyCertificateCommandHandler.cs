/*
 * Applies a modify command to a stored certificate and returns the updated certificate as a
 * resource. Handle loads the certificate by id and then checks the tenanted mode on the command,
 * which may rewrite it. It copies the command's values onto the certificate and saves it through
 * the store. Environment and tenant ids are resolved through store views with all permissions, and
 * only the documents those lookups return are applied. Tenant tags arrive as canonical names and
 * are stored as tag ids.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Certificates;

public class ModifyCertificateCommandHandler : IHandleCommand<ModifyCertificateCommand, ModifyCertificateResponse>
{
    readonly IDocumentStore<Model.Certificate, string> certificateStore;
    readonly ICreateCertificateResourceFromCertificate certificateResourceCreator;
    readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;

    public ModifyCertificateCommandHandler(
        IDocumentStore<Model.Certificate, string> certificateStore,
        ICreateCertificateResourceFromCertificate certificateResourceCreator,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        ICanonicalTagNameMapper canonicalTagNameMapper)
    {
        this.certificateStore = certificateStore;
        this.certificateResourceCreator = certificateResourceCreator;
        this.environmentDocumentStore = environmentDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
    }

    public async Task<ModifyCertificateResponse> Handle(ModifyCertificateCommand command, CancellationToken cancellationToken)
    {
        var certificate = await certificateStore.GetAsync(command.Id.Value, cancellationToken);

        // Must run before mapping, because it can rewrite the command's mode, which the mapping
        // then applies to the certificate.
        EnsureTenantsAreSetIfRequired(command, certificate);

        await MapCommandToCertificate(command, certificate, cancellationToken);

        // This handler uses a store that supports domain events so the audit event is
        // handled by the event handler
        await certificateStore.Update(certificate, cancellationToken);

        // Built from the certificate after mapping and saving, so the response reflects the new
        // values.
        return new ModifyCertificateResponse(certificateResourceCreator.Create(certificate));
    }

    static void EnsureTenantsAreSetIfRequired(ModifyCertificateCommand command, Model.Certificate certificate)
    {
        // An explicit Untenanted choice that still lists tenants or tags is changed and written
        // back to the command. For example, a stored Untenanted certificate becomes Tenanted,
        // while any other stored mode is kept.
        if (command.TenantedDeploymentParticipation == TenantedDeploymentMode.Untenanted && (command.TenantIds.Any() || command.TenantTags.Any()))
        {
            command.TenantedDeploymentParticipation = certificate.TenantedDeploymentParticipation == TenantedDeploymentMode.Untenanted
                ? TenantedDeploymentMode.Tenanted
                : certificate.TenantedDeploymentParticipation;
        }

        // Checked after the adjustment above, so Tenanted with neither tenant ids nor tags is
        // rejected. A null mode passes here and is resolved during mapping.
        if (command.TenantedDeploymentParticipation == TenantedDeploymentMode.Tenanted
            && !command.TenantIds.Any() && !command.TenantTags.Any())
        {
            throw new DomainException(
                "You must associate this item with tenants to use Tenanted deployment mode. You can associate it with certain tenants directly, or use tenant tags to associate it indirectly with any matching tenants.");
        }
    }

    /// <summary>
    /// Changes the name every time and the notes only when given. Environments, tenanted mode,
    /// tenants and tags are replaced with what the command lists, so an empty list clears them.
    /// </summary>
    public async Task MapCommandToCertificate(ModifyCertificateCommand command, Model.Certificate certificate, CancellationToken cancellationToken)
    {
        certificate.ChangeName(command.Name);

        if (command.Notes != null)
            certificate.ChangeNotes(command.Notes);

        // Only environments returned by this lookup are set on the certificate, so ids it does not
        // return are left out.
        var environments = await environmentDocumentStore.AsUserWithAllPermissions().GetManyAsync(command.EnvironmentIds.Select(id => id.Value).ToArray(), cancellationToken);

        certificate.ChangeEnvironmentIds(environments.Select(x => x.Id.ToDeploymentEnvironmentId()));

        var tenants = await tenantDocumentStore.AsUserWithAllPermissions().GetManyAsync(command.TenantIds.Select(t => t.Value).ToArray(), cancellationToken);
        // With no mode on the command, the mode is inferred. Any tenant id or tag gives Tenanted;
        // for example, no ids and no tags give Untenanted.
        certificate.ChangeTenantedDeploymentParticipation(command.TenantedDeploymentParticipation
                                                          ?? (command.TenantIds.Any() || command.TenantTags.Any()
                                                              ? TenantedDeploymentMode.Tenanted
                                                              : TenantedDeploymentMode.Untenanted));
        certificate.ChangeTenantIds(tenants.Select(x => x.Id.ToTenantId()));
        // Each canonical tag name is converted by the mapper, and the resulting tag ids are what
        // the certificate keeps.
        certificate.ChangeTenantTags(command.TenantTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));
    }
}
