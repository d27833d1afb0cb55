/*
 * Message contract that pairs a dashboard resource with a total item count, both marked required.
 * The public constructor sets both, and the protected one allows creation without arguments.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Dashboard.Bff.MessageContracts;

[MessageContract]
public class GetTenantedProjectDashboardBffResponse
{
    protected GetTenantedProjectDashboardBffResponse() { }

    public GetTenantedProjectDashboardBffResponse(DashboardResource dashboard, int totalItems)
    {
        Dashboard = dashboard;
        TotalItems = totalItems;
    }

    [Required]
    public DashboardResource Dashboard { get; set; }

    [Required]
    public int TotalItems { get; set; }
} 
