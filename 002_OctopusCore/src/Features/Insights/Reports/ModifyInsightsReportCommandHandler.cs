/*
 * Applies a modify command to a stored Insights Report. Handle checks the Insights license, loads
 * the report by ID and copies each editable field from the command onto the loaded entity through
 * UpdateInsightsReport. It then validates the changed entity with the injected InsightsReport
 * validator, and only after that saves it and maps it to the response resource. Because validation
 * throws before the store update, a rejected command does not reach the store.
 */
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings;
using InsightsReportMappings = Octopus.Core.Mapping.Mappings.InsightsReportMappings;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts;
using FluentValidation;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Reports
{
    public class ModifyInsightsReportCommandHandler : IHandleCommand<ModifyInsightsReportCommand, ModifyInsightsReportResponse> 
    {
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        private readonly IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore;
        private readonly InsightsReportMappings.ICreateInsightsReportResourceFromInsightsReport resourceCreator;
        private readonly IValidator<InsightsReport> insightsReportValidator;
        private readonly ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker;

        public ModifyInsightsReportCommandHandler(
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore,
            InsightsReportMappings.ICreateInsightsReportResourceFromInsightsReport resourceCreator,
            IValidator<InsightsReport> insightsReportValidator,
            ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker)
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.insightsReportStore = insightsReportStore;
            this.resourceCreator = resourceCreator;
            this.insightsReportValidator = insightsReportValidator;
            this.licenseFeatureChecker = licenseFeatureChecker;
        }

        public async Task<ModifyInsightsReportResponse> Handle(ModifyInsightsReportCommand command, CancellationToken cancellationToken)
        {
            // The license check comes first, ahead of the load and any change to the report.
            licenseFeatureChecker.Check();

            var report = await insightsReportStore.GetAsync(command.Id, cancellationToken);
            
            UpdateInsightsReport(command, report);
            
            // Validation runs on the changed entity because the validator reads the report model,
            // not the command. ValidateAndThrowAsync throws on any failure, so the Update below is
            // reached only for a report that passed.
            await insightsReportValidator.ValidateAndThrowAsync(report, cancellationToken: cancellationToken);
            
            await insightsReportStore.Update(report, cancellationToken);
            
            return new ModifyInsightsReportResponse(resourceCreator.Create(report));
        }
        
        /// <summary>
        /// Each of the ten setters below takes its value from the command; none of them keeps the
        /// stored value by default.
        /// </summary>
        void UpdateInsightsReport(ModifyInsightsReportCommand source, InsightsReport target)
        {
            var mappedEnvironmentGroups = source.EnvironmentGroups.Select(e => new InsightsEnvironmentGroup(e.Name, e.Environments)).ToList();
            // Tenant tags arrive as canonical names but the report holds canonical tag IDs, so
            // each name is resolved through the mapper and converted. The validator shown
            // restricts TenantTagIds only in untenanted mode.
            var tenantTagIds = new ReferenceCollection<TagCanonicalId>(source.TenantTags.Select(t => canonicalTagNameMapper.GetTagIdFromCanonicalTagName(t.Value).ToTagCanonicalId()));

            // Trimming before validation means the name rule sees the trimmed value, so "  Ops "
            // is both checked and stored as "Ops".
            target.ChangeName(source.Name.Trim());
            target.ChangeDescription(source.Description.TrimAndVerifyLengthLessThan(10240));
            target.ChangeProjectGroupIds(source.ProjectGroupIds);
            target.ChangeProjectIds(source.ProjectIds);
            target.ChangeChannelIds(source.ChannelIds);
            target.ChangeEnvironmentGroups(mappedEnvironmentGroups);
            target.ChangeTenantTagIds(tenantTagIds);
            target.ChangeTenantIds(source.TenantIds);
            target.ChangeTenantMode(source.TenantMode);
            target.ChangeTimeZone(source.TimeZone);
        }
    }
}
