/*
 * Adds to its base scheduled-filter validator a start time requirement and a check that at least
 * one weekday is selected for a once-daily trigger.
 */
using FluentValidation;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources;

namespace Octopus.Core.Validation;

public class OnceDailyScheduledTriggerFilterValidator : ScheduledTriggerFilterValidator<OnceDailyScheduledTriggerFilter>, IValidateProjectTriggerFilters
{
    internal const string NoDaysSelected = "There must be at least one day selected";
    internal const string RunOnceMustHaveScheduledTime = "Run once triggers must have a `Scheduled Time` run type";
    
    public OnceDailyScheduledTriggerFilterValidator()
    {
        RuleFor(p => p.StartTime).NotNull();
        
        // Fails only when DaysOfWeek equals None; any other value passes.
        RuleFor(p => p)
           .Must((p) => p.DaysOfWeek != DaysOfWeek.None).WithMessage(NoDaysSelected);
    }
}
