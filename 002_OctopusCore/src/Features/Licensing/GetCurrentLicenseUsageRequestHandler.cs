/*
 * Builds the current license usage report, including a per-space breakdown of projects, tenants
 * and machines counted against the license. Handle runs the license check, converts its result
 * into a usage resource and fills SpacesUsage through GetSpacesUsage. That method lists spaces
 * twice, once with all permissions and once through the store's default context, and counts
 * documents per space over the full list. Spaces found only in the full list are folded into a
 * single "All Others" row. Machine counts come from TargetLimitUsageCalculator rather than from a
 * document query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.MessageContracts;
using Octopus.Core.Features.Licensing.Schemes.Policies;
using Octopus.Core.Mapping.Mappings.LicensesUsageMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Licensing
{
    public class GetCurrentLicenseUsageRequestHandler : IHandleRequest<GetCurrentLicenseUsageRequest, GetCurrentLicenseUsageResponse>
    {
        readonly TargetLimitUsageCalculator targetLimitUsageCalculator;
        readonly ILicenseRepository licenseRepository;
        readonly ILicenseChecker licenseChecker;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;

        public GetCurrentLicenseUsageRequestHandler(
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Space, string> spaceDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            ILicenseChecker licenseChecker,
            ILicenseRepository licenseRepository,
            TargetLimitUsageCalculator targetLimitUsageCalculator)
        {
            this.targetLimitUsageCalculator = targetLimitUsageCalculator;
            this.licenseRepository = licenseRepository;
            this.licenseChecker = licenseChecker;
            this.projectDocumentStore = projectDocumentStore;
            this.spaceDocumentStore = spaceDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
        }

        /// <summary>
        /// All work is synchronous; one license check result feeds both the top-level usage fields
        /// and the per-space counting limits.
        /// </summary>
        public async Task<GetCurrentLicenseUsageResponse> Handle(
            GetCurrentLicenseUsageRequest request,
            CancellationToken cancellationToken)
        {
            // This is just here to keep the method from triggering the async warning.
            await Task.CompletedTask;

            var licenseCheckResult = licenseChecker.CheckCurrentLicense();
            var usageResource = licenseCheckResult.ToLicenseUsageResource();
            usageResource.SpacesUsage = GetSpacesUsage(licenseCheckResult);

            return new GetCurrentLicenseUsageResponse(usageResource);
        }

        /// <summary>
        /// Returns one row per space in the second space list, plus an "All Others" row when the
        /// full list is longer.
        /// </summary>
        SpaceLicenseUsageResource[] GetSpacesUsage(LicenseCheckResult licenseCheckResult)
        {
            // Every space, read with all permissions; these ids drive every count below.
            var allSpaces = spaceDocumentStore.AsUserWithAllPermissions()
                .Query()
                .Select(space => new {Name = space.Name, Id = space.Id}).ToList();

            // Read without the all-permissions elevation, so this list may be smaller than
            // allSpaces; only these spaces get a row of their own.
            var spacesContainingUnmigratedResources = spaceDocumentStore
                .Query()
                .Select(space => new {Name = space.Name, Id = space.Id}).ToList();

            var idsofAllSpaces = allSpaces.Select(s => s.Id.ToSpaceId()).ToArray();

            // Project and tenant limits come from the effective license key; their CountDisabled
            // flags decide whether disabled documents count.
            var projectLimit = licenseCheckResult.EffectiveLicenseKey.ProjectLimit;
            var tenantLimit = licenseCheckResult.EffectiveLicenseKey.TenantLimit;

            // A project counts if the limit counts disabled projects or the project is enabled,
            // e.g. with CountDisabled false, 5 projects of which 2 are disabled give 3.
            var projectCounts =
                GetCountsForSpace(projectDocumentStore, idsofAllSpaces,
                    project => projectLimit.CountDisabled || !project.IsDisabled);

            var tenantCounts =
                GetCountsForSpace(tenantDocumentStore, idsofAllSpaces,
                    tenant => tenantLimit.CountDisabled || !tenant.IsDisabled);

            var machineCounts = GetSpaceMachinesCount(idsofAllSpaces);

            // Evaluated lazily at ToArray; a space with no matching documents has no dictionary
            // key and so reports 0.
            var spaceUsages = spacesContainingUnmigratedResources.Select(space =>
                new SpaceLicenseUsageResource
                {
                    SpaceName = space.Name,
                    ProjectsCount = projectCounts.GetValueOrDefault(space.Id, 0),
                    TenantsCount = tenantCounts.GetValueOrDefault(space.Id, 0),
                    MachinesCount = machineCounts.GetValueOrDefault(space.Id, 0)
                }
            );

            // Example: allSpaces A, B, C and the second list A, B give rows A, B and All Others
            // holding C's totals; equal counts add no extra row.
            if (allSpaces.Count() > spacesContainingUnmigratedResources.Count())
            {
                // Except compares the anonymous objects by both Name and Id, since anonymous types
                // use value equality.
                var allOtherSpaces = allSpaces.Except(spacesContainingUnmigratedResources);

                var allOtherSpacesUsage = new SpaceLicenseUsageResource
                {
                    SpaceName = "All Others",
                    ProjectsCount = projectCounts.Where(project => allOtherSpaces.Any(space => space.Id == project.Key))
                        .Sum(i => i.Value),
                    TenantsCount = tenantCounts.Where(tenant => allOtherSpaces.Any(space => space.Id == tenant.Key))
                        .Sum(i => i.Value),
                    MachinesCount = machineCounts.Where(machine => allOtherSpaces.Any(space => space.Id == machine.Key))
                        .Sum(i => i.Value)
                };

                spaceUsages = spaceUsages.Append(allOtherSpacesUsage);
            }

            return spaceUsages.ToArray();
        }

        /// <summary>
        /// Uses the target limit of the repository's current license key, not the effective key
        /// from the license check result.
        /// </summary>
        Dictionary<string, int> GetSpaceMachinesCount(SpaceId[] allSpacesIds)
        {
            licenseRepository.TryGetCurrentLicenseKey(out var licenseKey, out _);
            return targetLimitUsageCalculator.GetSpaceMachinesCount(allSpacesIds, licenseKey.TargetLimit);
        }

        /// <summary>
        /// Maps space id to document count for the given spaces, and a space with no documents is
        /// absent from the result. The optional filter is an expression so it can join the store
        /// query before results are loaded.
        /// </summary>
        Dictionary<string, int> GetCountsForSpace<T>(IReadOnlyDocumentStore<T, string> documentStore,
            SpaceId[] spacesIds, System.Linq.Expressions.Expression<System.Func<T, bool>>? additionalFilterPredicate = null)
            where T : class, IMayHaveSpace, Octopus.Data.Model.IId<string>
        {
            // Scoped to exactly the requested spaces and run with all permissions; documents
            // without a space are skipped, which is what lets SpaceId! below assume a value.
            var query = documentStore
                .ForSpaceContext(SpacePartitionsDefinition.SpecificSpaces(spacesIds))
                .AsUserWithAllPermissions()
                .Query()
                .Where(doc => doc.SpaceId != null);

            if (additionalFilterPredicate != null)
            {
                query = query.Where(additionalFilterPredicate);
            }

            // Only the id and space id of each match are loaded, and grouping then happens in
            // memory after ToList.
            var grouping =
                query.Select(doc => new {doc.Id, doc.SpaceId}) // reduce data transferred from the database
                    .ToList()
                    .GroupBy(doc => doc.SpaceId!.Value);

            var counts = grouping.ToDictionary(
                g => g.Key,
                g => g.Count());

            return counts;
        }
    }
}
