/*
 * Returns the resource built from the configuration as saved by the modify command, filled through
 * the public constructor. The protected parameterless constructor leaves DashboardConfiguration
 * unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DashboardConfiguration.MessageContracts;

[MessageContract]
public class ModifyDashboardConfigurationResponse
{
    protected ModifyDashboardConfigurationResponse()
    {
    }

    public ModifyDashboardConfigurationResponse(DashboardConfigurationResource dashboardConfiguration)
    {
        DashboardConfiguration = dashboardConfiguration;
    }

    [Required]
    public DashboardConfigurationResource DashboardConfiguration { get; set; }
}
