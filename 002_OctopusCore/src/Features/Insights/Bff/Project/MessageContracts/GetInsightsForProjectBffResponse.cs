/*
 * Carries the project insights result: a data series list plus one section each for deployment
 * frequency, lead time, change failure rate, mean time to recovery and inventory. All six are set
 * through the single constructor and remain settable afterwards. Five are marked required and
 * inventory is marked optional.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Insights.Bff.Project.FailureRate;
using Octopus.Core.Features.Insights.Bff.Project.DeploymentFrequency;
using Octopus.Core.Features.Insights.Bff.Project.Inventory;
using Octopus.Core.Features.Insights.Bff.Project.LeadTime;
using Octopus.Core.Features.Insights.Bff.Project.MeanTimeToRecovery;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.Bff.Project.MessageContracts;

[MessageContract]
[Experimental]
public class GetInsightsForProjectBffResponse
{
    /// <summary>
    /// A public list length of 10; the report deployment frequency factory declares its own private
    /// constant with the same value instead of referring to this one.
    /// </summary>
    public const int DefaultListLength = 10;

    /// <summary>
    /// Stores each argument as given, with no checks on the values passed in.
    /// </summary>
    public GetInsightsForProjectBffResponse(
        IReadOnlyList<InsightsDataSeriesResource> series,
        GetInsightsForProjectBffResponseDeploymentFrequency deploymentFrequency,
        GetInsightsForProjectBffResponseLeadTime leadTime,
        GetInsightsForProjectBffResponseChangeFailureRate changeFailureRate,
        GetInsightsForProjectBffResponseMeanTimeToRecovery meanTimeToRecovery,
        GetInsightsForProjectBffResponseInventory inventory)
    {
        Series = series;
        DeploymentFrequency = deploymentFrequency;
        LeadTime = leadTime;
        ChangeFailureRate = changeFailureRate;
        MeanTimeToRecovery = meanTimeToRecovery;
        Inventory = inventory;
    }

    [Required]
    public IReadOnlyList<InsightsDataSeriesResource> Series { get; set; }

    [Required]
    public GetInsightsForProjectBffResponseDeploymentFrequency DeploymentFrequency { get; set; }

    [Required]
    public GetInsightsForProjectBffResponseLeadTime LeadTime { get; set; }

    [Required]
    public GetInsightsForProjectBffResponseChangeFailureRate ChangeFailureRate { get; set; }

    [Required]
    public GetInsightsForProjectBffResponseMeanTimeToRecovery MeanTimeToRecovery { get; set; }

    /// <summary>
    /// The only section marked optional, unlike the five required ones above.
    /// </summary>
    [Optional]
    public GetInsightsForProjectBffResponseInventory Inventory { get; set; }
}
