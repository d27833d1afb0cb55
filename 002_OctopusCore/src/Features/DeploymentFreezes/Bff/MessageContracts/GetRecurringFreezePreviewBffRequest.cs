/*
 * Asks for a preview of recurring freeze occurrences. It takes the shared overview filters plus
 * start and end dates as strings, an occurrence count that defaults to 10, and a recurring
 * schedule. Nullable annotations are disabled in this file, so RecurringSchedule has no
 * initializer and stays null until set.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

#nullable disable
namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class GetRecurringFreezePreviewBffRequest : DeploymentFreezeOverviewFilter, IRequest<GetRecurringFreezePreviewBffRequest, GetRecurringFreezePreviewBffResponse>
    {
        [Required]
        public string StartDate { get; set; } = string.Empty;

        [Required]
        public string EndDate { get; set; } = string.Empty;

        [Required]
        public int Occurrences { get; set; } = 10;

        [Required]
        public RecurringScheduleResource RecurringSchedule { get; set; }
    }
}
