/*
 * Registers Insights services with an Autofac container builder when the module is loaded. Four
 * types resolve as their own concrete types. The split-selection group key factory and the
 * report-to-resource mapper are exposed only through their interfaces, and that interface
 * registration is what the report handlers receive as their mapper.
 */
using Autofac;
using Octopus.Core.Features.Insights.Calculators;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.Reports;
using Octopus.Core.Mapping.Mappings.InsightsReportMappings;

namespace Octopus.Core.Features.Insights;

public class InsightsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<InsightsIntervalFactory>();
        builder.RegisterType<InsightsDataSeriesFactory>();
        builder.RegisterType<InsightsDataPondHydrator>();
        builder.RegisterType<InsightsGroupKeyForSplitSelectionFactory>().As<IInsightsGroupKeyForSplitSelectionFactory>();
        builder.RegisterType<DocumentsTheUserCanSeeFactory>();
        builder.RegisterType<CreateInsightsReportResourceFromInsightsReport>().As<ICreateInsightsReportResourceFromInsightsReport>();
    }
}
