/*
 * Carries the dashboard configuration resource returned for a GetDashboardConfigurationRequest.
 * The public constructor fills the required DashboardConfiguration, while the protected
 * parameterless one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DashboardConfiguration.MessageContracts;

[MessageContract]
public class GetDashboardConfigurationResponse
{
    protected GetDashboardConfigurationResponse()
    {
    }

    public GetDashboardConfigurationResponse(DashboardConfigurationResource dashboardConfiguration)
    {
        DashboardConfiguration = dashboardConfiguration;
    }

    [Required]
    public DashboardConfigurationResource DashboardConfiguration { get; set; }
}
