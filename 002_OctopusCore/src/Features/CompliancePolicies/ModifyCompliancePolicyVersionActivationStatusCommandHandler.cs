/*
 * Turns one published compliance policy version on or off. After the license check, the handler
 * finds the version by slug and version string. To activate, it creates or repoints the slug's
 * active-version record; to deactivate, it removes that record only if it points at this version.
 * The version is then read back from the store by id and returned. Each query that reads active
 * records expects at most one per slug.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CompliancePolicies;

public class ModifyCompliancePolicyVersionActivationStatusCommandHandler(
    CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker,
    Time.IClock clock,
    IDocumentStore<CompliancePolicyVersion, CompliancePolicyVersionId> policyVersionsDocumentStore,
    IDocumentStore<ActiveCompliancePolicyVersion, ActiveCompliancePolicyVersionId> activePolicyVersionsDocumentStore,
    IIdAllocator idAllocator) : IHandleCommand<MessageContracts.ModifyCompliancePolicyVersionActivationStatusCommand,
    MessageContracts.CompliancePolicyVersionResource>
{
    public async Task<MessageContracts.CompliancePolicyVersionResource> Handle(
        MessageContracts.ModifyCompliancePolicyVersionActivationStatusCommand command, CancellationToken cancellationToken)
    {
        // The license check runs before any store access, so an unlicensed call fails without
        // reading or writing anything.
        compliancePoliciesLicenseChecker.CheckAndThrow();

        var version = await policyVersionsDocumentStore.Query()
            .Where(v => v.PolicySlug == command.Slug)
            .Where(v => v.Version == command.Version)
            .SingleOrDefaultAsync(cancellationToken);

        // Both slug and version must match. On a miss this throws EntityNotFoundException and
        // leaves both stores unchanged.
        if (version == null)
        {
            throw new EntityNotFoundException($"Unable to find compliance policy version '{command.Version}' for slug '{command.Slug}'");
        }

        if (command.IsActive)
        {
            await Activate(version, cancellationToken);
        }
        else
        {
            await Deactivate(version, cancellationToken);
        }

        // This reloads the version by its id rather than mapping the object returned by the
        // earlier query.
        return (await policyVersionsDocumentStore.GetAsync(version.Id, cancellationToken)).ToResource();
    }

    /// <summary>
    /// An id is allocated only when the slug has no active record yet. Otherwise Replace repoints
    /// the existing record, so activating 2.0.0 while 1.0.0 is active swaps the target rather than
    /// adding a second record.
    /// </summary>
    private async Task Activate(CompliancePolicyVersion version, CancellationToken cancellationToken)
    {
        var activePolicyVersion = await activePolicyVersionsDocumentStore
            .Query()
            .Where(a => a.PolicySlug == version.PolicySlug)
            .SingleOrDefaultAsync(cancellationToken);

        if (activePolicyVersion == null)
        {
            var activePolicyVersionId = await idAllocator.AllocateIdAsync<ActiveCompliancePolicyVersion, ActiveCompliancePolicyVersionId>(cancellationToken);
            activePolicyVersion = ActiveCompliancePolicyVersion.Create(version, clock.GetLocalTime(), activePolicyVersionId);
            await activePolicyVersionsDocumentStore.Add(activePolicyVersion, cancellationToken);
        }
        else
        {
            activePolicyVersion.Replace(version, clock.GetLocalTime());
            await activePolicyVersionsDocumentStore.Update(activePolicyVersion, cancellationToken);
        }
    }

    /// <summary>
    /// The filter matches the version's own id as well as the slug. Deactivating a version that is
    /// not the active one finds nothing and leaves the other active version in place.
    /// </summary>
    private async Task Deactivate(CompliancePolicyVersion version, CancellationToken cancellationToken)
    {
        var activePolicyVersion = await activePolicyVersionsDocumentStore
            .Query()
            .Where(a => a.PolicySlug == version.PolicySlug)
            .Where(a => a.VersionId == version.Id)
            .SingleOrDefaultAsync(cancellationToken);

        if (activePolicyVersion != null)
        {
            await activePolicyVersionsDocumentStore.Remove(activePolicyVersion, cancellationToken);
        }
    }
}
