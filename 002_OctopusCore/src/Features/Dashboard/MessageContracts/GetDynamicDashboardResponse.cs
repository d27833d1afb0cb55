/*
 * Wraps the dashboard resource built for a dynamic dashboard request; it has the same shape as
 * GetDashboardResponse but is a separate message type.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Dashboard.MessageContracts
{
    [MessageContract]
    public class GetDynamicDashboardResponse
    {
        protected GetDynamicDashboardResponse()
        {
        }

        public GetDynamicDashboardResponse(DashboardResource dashboard)
        {
            Dashboard = dashboard;
        }

        [Required]
        public DashboardResource Dashboard { get; set; }
    }
}
