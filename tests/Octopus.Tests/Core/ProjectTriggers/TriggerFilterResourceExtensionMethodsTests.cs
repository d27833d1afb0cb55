/*
 * Checks that applying an edited days-per-week filter resource onto the existing filter model
 * copies the new start time across.
 */
using Octopus.Core.Features.ProjectTriggers.Mapping;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;

namespace Octopus.Tests.Core.ProjectTriggers;

public class TriggerFilterResourceExtensionMethodsTests
{
    [Fact]
    public void Editing_a_days_per_week_trigger_keeps_the_new_start_time()
    {
        var filter = new DaysPerWeekScheduledTriggerFilter("UTC", new DateTime(2024, 1, 1, 9, 0, 0), true, null, null, null, null, null, null);
        var resource = new DaysPerWeekScheduledTriggerFilterResource { Timezone = "UTC", StartTime = new DateTime(2024, 1, 1, 17, 30, 0), Monday = true };

        // The model starts at 09:00 and the resource carries 17:30. The model is changed in place,
        // so it must end at 17:30.
        TriggerFilterResourceExtensionMethods.ApplyToExistingModel(resource, filter);

        Assert.Equal(new DateTime(2024, 1, 1, 17, 30, 0), filter.StartTime);
    }
}
