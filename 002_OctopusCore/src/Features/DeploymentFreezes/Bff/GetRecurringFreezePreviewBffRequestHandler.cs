/*
 * Turns a recurring freeze schedule in the request into a preview list of upcoming freeze windows,
 * each with a start and an end, limited by the request's start and end dates and its occurrence
 * count.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NCrontab.Advanced;
using Octopus.Core.Converters;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using Octopus.Core.Features.DeploymentFreezes.Mapping;
using Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.DeploymentFreezes.Bff;

public class GetRecurringFreezePreviewBffRequestHandler(
    IClock clock
) : IHandleRequest<GetRecurringFreezePreviewBffRequest, GetRecurringFreezePreviewBffResponse>
{
    CrontabSchedule? GetCronScheduleParser(DateTime freezeStartTime, RecurringSchedule recurringSchedule)
    {
        RecurringScheduleToCronExpressionConverter converter = new RecurringScheduleToCronExpressionConverter();
        var expression = converter.GetCronExpression(freezeStartTime, recurringSchedule);
        return expression is null ? null : CronExpressionParser.Parse(expression);
    }

    public Task<GetRecurringFreezePreviewBffResponse> Handle(GetRecurringFreezePreviewBffRequest request, CancellationToken cancellationToken)
    {
        // The clock's current UTC time and both request dates, parsed as offsets and converted to
        // UTC, go to the domain schedule, which yields start and end pairs; a date string
        // DateTimeOffset.Parse cannot read throws here.
        var occurrences = request.RecurringSchedule.ToRecurringSchedule()
            .GetUpcomingScheduleDates(
                clock.GetUtcTime(), DateTimeOffset.Parse(request.StartDate).ToUniversalTime(),
                DateTimeOffset.Parse(request.EndDate).ToUniversalTime(),
                request.Occurrences);

        // Pairs map in order, first item to ScheduleStart and second to ScheduleEnd, and the
        // finished list is wrapped in a completed task.
        return Task.FromResult<GetRecurringFreezePreviewBffResponse>(new GetRecurringFreezePreviewBffResponse()
        {
            Schedules = occurrences.Select(s => new FreezeScheduleResource()
            {
                ScheduleStart = s.Item1,
                ScheduleEnd = s.Item2
            }).ToList()
        });
    }
}
