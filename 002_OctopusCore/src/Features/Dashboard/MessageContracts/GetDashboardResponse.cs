/*
 * Wraps the dashboard resource built for a dashboard request; the protected constructor leaves it
 * unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Dashboard.MessageContracts
{
    [MessageContract]
    public class GetDashboardResponse
    {
        protected GetDashboardResponse()
        {
        }

        public GetDashboardResponse(DashboardResource dashboard)
        {
            Dashboard = dashboard;
        }

        [Required]
        public DashboardResource Dashboard { get; set; }
    }
}
