/*
 * Creates a new Insights report from a create command, stores it and returns the stored report as
 * a resource. Handle checks the license, builds the report in CreateInsightsReport, validates it,
 * and only then adds it to the document store, so a report that fails validation is never saved.
 * CreateInsightsReport allocates the id first, then copies the command's scope fields onto the new
 * report. On the way it converts environment groups and turns tenant tag names into canonical ids.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.InsightsReportMappings;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Insights.Reports;

public class CreateInsightsReportCommandHandler : IHandleCommand<CreateInsightsReportCommand, CreateInsightsReportResponse>
{
    private readonly IIdAllocator idAllocator;
    private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
    private readonly IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore;
    private readonly IValidator<InsightsReport> insightsReportValidator;
    private readonly ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker;
    private readonly ICreateInsightsReportResourceFromInsightsReport resourceCreator;

    public CreateInsightsReportCommandHandler(IIdAllocator idAllocator,
        ICanonicalTagNameMapper canonicalTagNameMapper,
        IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore,
        ICreateInsightsReportResourceFromInsightsReport resourceCreator,
        IValidator<InsightsReport> insightsReportValidator,
        ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker)
    {
        this.idAllocator = idAllocator;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
        this.insightsReportStore = insightsReportStore;
        this.resourceCreator = resourceCreator;
        this.insightsReportValidator = insightsReportValidator;
        this.licenseFeatureChecker = licenseFeatureChecker;
    }

    public async Task<CreateInsightsReportResponse> Handle(CreateInsightsReportCommand command, CancellationToken cancellationToken)
    {
        // This runs before any id is allocated or anything is read or written, so the license
        // check gates the whole command.
        licenseFeatureChecker.Check();

        var report = await CreateInsightsReport(command, cancellationToken);
        // FluentValidation's ValidateAndThrowAsync throws a ValidationException when any rule
        // fails, which stops the handler before Add is reached.
        await insightsReportValidator.ValidateAndThrowAsync(report, cancellationToken);
        await insightsReportStore.Add(report, cancellationToken);

        // The response wraps the mapper's resource view of the same report object that was just
        // added.
        return new(resourceCreator.Create(report));
    }

    private async Task<InsightsReport> CreateInsightsReport(CreateInsightsReportCommand source, CancellationToken cancellationToken)
    {
        // A null command fails here, before an id is allocated.
        if (source == null) throw new ArgumentNullException(nameof(source));

        var id = await idAllocator.AllocateIdAsync<InsightsReport, InsightsReportId>(cancellationToken);

        // Each group keeps its name and environment list, and ToList materialises the mapped
        // groups once.
        var environmentGroups = source.EnvironmentGroups
            .Select(e => new InsightsEnvironmentGroup(e.Name, e.Environments))
            .ToList();

        // Tenant tags arrive as canonical tag names. Each Value is mapped to a tag id and then to
        // its canonical id, so the report stores ids rather than the names the caller sent.
        var tagSetCanonicalIds = source.TenantTags.Select(t => canonicalTagNameMapper.GetTagIdFromCanonicalTagName(t.Value).ToTagCanonicalId()).ToReferenceCollection();

        return new(
            id,
            source.SpaceId,
            source.Name.Trim(),
            source.Description.TrimAndVerifyLengthLessThan(10240),
            source.ProjectGroupIds,
            source.ProjectIds,
            source.ChannelIds,
            source.TenantMode,
            source.TenantIds,
            tagSetCanonicalIds,
            environmentGroups,
            source.TimeZone);
    }
}
