/*
 * Builds trend calculators over one InsightsDataPond for a chosen way of aggregating a list of
 * deployments. Each AggregateBy overload is picked by the aggregator's result type and pairs it
 * with a converter to double?. The resulting AggregatedBy carries the pond, aggregator and
 * converter into every calculator it creates. It yields either one overall trend or per-project,
 * per-environment or per-tenant calculators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Features.Insights.Data;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Bff;

class InsightsTrendCalculatorBuilder(InsightsDataPond pond)
{
    /// <summary>
    /// Durations are handed to the calculator as their TotalTicks, and a null duration stays null,
    /// so no duration can be compared.
    /// </summary>
    public AggregatedBy<Duration?> AggregateBy(Func<IReadOnlyList<InsightsDeploymentWithMetrics>, Duration?> aggregator) =>
        Create(aggregator, d => d?.TotalTicks);

    public AggregatedBy<int> AggregateBy(Func<IReadOnlyList<InsightsDeploymentWithMetrics>, int> aggregator) =>
        Create(aggregator, d => d);

    public AggregatedBy<double?> AggregateBy(Func<IReadOnlyList<InsightsDeploymentWithMetrics>, double?> aggregator) =>
        Create(aggregator, d => d);

    /// <summary>
    /// The double? converter lets the calculator handle int, double and Duration results the same
    /// way.
    /// </summary>
    AggregatedBy<TValue> Create<TValue>(Func<IReadOnlyList<InsightsDeploymentWithMetrics>, TValue> aggregator, Func<TValue, double?> getAsDouble) =>
        new(pond, aggregator, getAsDouble);

    internal class AggregatedBy<TValue>(
        InsightsDataPond pond,
        Func<IReadOnlyList<InsightsDeploymentWithMetrics>, TValue> aggregator,
        Func<TValue, double?> getAsDouble)
    {
        public InsightsTrendResource<TValue> Overall()
        {

            // Every stream is keyed by the constant "All", with the key doubling as its own name,
            // so all deployments fall into a single group.
            var trend = Create(_ => "All", n => n)
                .GetSparklines()
                .SingleOrDefault();

            // A null from SingleOrDefault (no sparkline produced) becomes
            // InsightsTrendResource.Empty rather than null.
            return trend != null
                ? new InsightsTrendResource<TValue>(trend.Direction, trend.Ratio, trend.Previous, trend.Current)
                : InsightsTrendResource<TValue>.Empty();
        }

        public InsightsTrendCalculator<ProjectId, ProjectName, TValue> ForProjects() =>
            Create(s => s.ProjectId, pond.DocumentsTheUserCanSee.GetName);

        public InsightsTrendCalculator<DeploymentEnvironmentId, DeploymentEnvironmentName, TValue> ForEnvironments() =>
            Create(s => s.EnvironmentId, pond.DocumentsTheUserCanSee.GetName);

        public InsightsTrendCalculator<TenantId, TenantName, TValue> ForTenants() =>
            Create(s => s.TenantId, pond.DocumentsTheUserCanSee.GetName);

        /// <summary>
        /// Display names come from pond.DocumentsTheUserCanSee.GetName.
        /// </summary>
        InsightsTrendCalculator<TId, TName, TValue> Create<TId, TName>(
            Func<InsightsDeploymentStream, TId> keySelector,
            Func<TId, TName> getName) =>
            new(pond, keySelector, getName, aggregator, getAsDouble);
    }
}
