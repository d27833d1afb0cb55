/*
 * Converts trigger filter resources received through the API into domain filter models. It can
 * either build a new model (ToTriggerFilter) or update one already held (ApplyToExistingModel).
 * Both entry points switch on the resource's FilterType and downcast the resource to the matching
 * concrete type, and on updates the target as well, before calling a per-type method. Schedule
 * filters copy their scalar settings across, while machine, feed and git filters also convert
 * nested lists through small private helpers. ARC feed filters, OnceDailyScheduleUtc and any
 * unlisted type are rejected with InvalidOperationException on both paths.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CronScheduledTriggerFilter = Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters.CronScheduledTriggerFilter;
using DailyScheduledTriggerFilter = Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters.DailyScheduledTriggerFilter;
using DaysPerMonthScheduledTriggerFilter = Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters.DaysPerMonthScheduledTriggerFilter;
using DaysPerWeekScheduledTriggerFilter = Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters.DaysPerWeekScheduledTriggerFilter;

namespace Octopus.Core.Features.ProjectTriggers.Mapping;

public static class TriggerFilterResourceExtensionMethods
{
    /// <summary>
    /// Builds a fresh model from a resource. FilterType alone decides the cast, so a resource whose
    /// FilterType disagrees with its runtime class fails with InvalidCastException rather than
    /// reaching the default branch. Example: FilterType CronExpressionSchedule casts the resource
    /// to CronScheduledTriggerFilterResource and returns a CronScheduledTriggerFilter built from
    /// its expression and timezone.
    /// </summary>
    public static TriggerFilter ToTriggerFilter(this TriggerFilterResource source)
    {
        TriggerFilter model;

        switch (source.FilterType)
        {
            case TriggerFilterType.MachineFilter:
                model = ToMachineFilter((MachineFilterResource)source);
                break;
            case TriggerFilterType.DailySchedule:
                model = ToDailyScheduledTriggerFilter((DailyScheduledTriggerFilterResource)source);
                break;
            case TriggerFilterType.DaysPerWeekSchedule:
                model = ToDaysPerWeekScheduledTriggerFilter((DaysPerWeekScheduledTriggerFilterResource)source);
                break;
            case TriggerFilterType.DaysPerMonthSchedule:
                model = ToDaysPerMonthScheduledTriggerFilter((DaysPerMonthScheduledTriggerFilterResource)source);
                break;
            case TriggerFilterType.CronExpressionSchedule:
                model = ToCronScheduledTriggerFilter((CronScheduledTriggerFilterResource)source);
                break;
            case TriggerFilterType.OnceDailySchedule:
                model = ToOnceDailyScheduledTriggerFilter((OnceDailyScheduledTriggerFilterResource)source);
                break;
            case TriggerFilterType.ContinuousDailySchedule:
                model = ToContinuousDailyScheduledTriggerFilter((ContinuousDailyScheduledTriggerFilterResource)source);
                break;
            case TriggerFilterType.FeedFilter:
                model = ToFeedFilter((FeedFilterResource)source);
                break;
            case TriggerFilterType.GitFilter:
                model = ToGitFilter((GitFilterResource)source);
                break;
            case TriggerFilterType.ArcFeedFilter:
                // ARC feed filters get their own message, even though plain feed filters are
                // accepted above.
                throw new InvalidOperationException("ARC Feed filters cannot be modified through this API");
            // OnceDailyScheduleUtc is listed explicitly but shares the default rejection, so this
            // mapping never creates that filter type.
            case TriggerFilterType.OnceDailyScheduleUtc:
            default:
                throw new InvalidOperationException($"The filter {source.FilterType} is not available through the API");
        }

        return model;
    }

    /// <summary>
    /// Event groups and categories are handed to the constructor. Roles and environment IDs are
    /// then pushed into the filter's existing collections with ReplaceAll rather than assigned.
    /// </summary>
    public static MachineFilter ToMachineFilter(MachineFilterResource source)
    {
        var filter = new MachineFilter(
            GetMachineFilterEventGroups(source),
            GetMachineFilterEventCategories(source));

        filter.Roles.ReplaceAll(source.Roles);
        filter.EnvironmentIds.ReplaceAll(source.EnvironmentIds);

        return filter;
    }

    public static DailyScheduledTriggerFilter ToDailyScheduledTriggerFilter(DailyScheduledTriggerFilterResource source)
    {
        return new DailyScheduledTriggerFilter(
            source.Interval,
            source.Timezone,
            source.StartTime,
            source.HourInterval,
            source.MinuteInterval);
    }

    /// <summary>
    /// The seven day flags are passed positionally, Monday through Sunday, after timezone and start
    /// time.
    /// </summary>
    public static DaysPerWeekScheduledTriggerFilter ToDaysPerWeekScheduledTriggerFilter(DaysPerWeekScheduledTriggerFilterResource source)
    {
        return new DaysPerWeekScheduledTriggerFilter(
            source.Timezone,
            source.StartTime,
            source.Monday,
            source.Tuesday,
            source.Wednesday,
            source.Thursday,
            source.Friday,
            source.Saturday,
            source.Sunday
        );
    }

    /// <summary>
    /// This constructor takes StartTime before Timezone, unlike the daily and weekly filters.
    /// Because the arguments are positional, their order must follow this constructor's signature.
    /// </summary>
    public static DaysPerMonthScheduledTriggerFilter ToDaysPerMonthScheduledTriggerFilter(DaysPerMonthScheduledTriggerFilterResource source)
    {
        return new DaysPerMonthScheduledTriggerFilter(
            source.MonthlyScheduleType,
            source.StartTime,
            source.Timezone,
            source.DateOfMonth,
            source.DayNumberOfMonth,
            source.DayOfWeek
        );
    }

    public static CronScheduledTriggerFilter ToCronScheduledTriggerFilter(CronScheduledTriggerFilterResource source)
    {
        return new CronScheduledTriggerFilter(
            source.CronExpression,
            source.Timezone);
    }

    public static OnceDailyScheduledTriggerFilter ToOnceDailyScheduledTriggerFilter(OnceDailyScheduledTriggerFilterResource source)
    {
        return new OnceDailyScheduledTriggerFilter(
            source.StartTime,
            source.DaysOfWeek,
            source.Timezone);
    }

    /// <summary>
    /// Interval, days and timezone go through the constructor. RunAfter and RunUntil are set by
    /// object initializer, and are the same two properties the matching update method assigns
    /// directly.
    /// </summary>
    public static ContinuousDailyScheduledTriggerFilter ToContinuousDailyScheduledTriggerFilter(ContinuousDailyScheduledTriggerFilterResource source)
    {
        return new ContinuousDailyScheduledTriggerFilter(source.Interval, source.DaysOfWeek, source.Timezone, source.HourInterval, source.MinuteInterval)
        {
            RunAfter = source.RunAfter,
            RunUntil = source.RunUntil
        };
    }

    public static FeedFilter ToFeedFilter(FeedFilterResource source)
    {
        // Create a new FeedFilter
        var feedFilter = new FeedFilter();

        // Each package resource becomes a DeploymentActionSlugPackage made from its action slug
        // and package reference. Because Select is deferred, the conversion runs only as
        // ReplaceAll enumerates the sequence.
        feedFilter.Packages.ReplaceAll(
            source.Packages.Select(ToDeploymentActionSlugPackage));

        return feedFilter;
    }

    public static GitFilter ToGitFilter(GitFilterResource source)
    {
        var gitFilter = new GitFilter();

        // Each git source resource is converted by ToGitTriggerSource, lazily, as ReplaceAll
        // enumerates the sequence.
        gitFilter.Sources.ReplaceAll(
            source.Sources.Select(ToGitTriggerSource));

        return gitFilter;
    }

    /// <summary>
    /// Updates a held filter in place instead of building a new one. Both source and target are
    /// downcast according to source.FilterType, so the target must already be the same kind of
    /// filter. Changing a trigger's filter type cannot go through this method, and a mismatched
    /// target fails with InvalidCastException.
    /// </summary>
    public static void ApplyToExistingModel(this TriggerFilterResource source, TriggerFilter target)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        switch (source.FilterType)
        {
            case TriggerFilterType.MachineFilter:
                ApplyToExistingModel((MachineFilterResource) source, (MachineFilter) target);
                break;
            case TriggerFilterType.DailySchedule:
                ApplyToExistingModel((DailyScheduledTriggerFilterResource) source, (DailyScheduledTriggerFilter) target);
                break;
            case TriggerFilterType.DaysPerWeekSchedule:
                ApplyToExistingModel((DaysPerWeekScheduledTriggerFilterResource) source, (DaysPerWeekScheduledTriggerFilter) target);
                break;
            case TriggerFilterType.DaysPerMonthSchedule:
                ApplyToExistingModel((DaysPerMonthScheduledTriggerFilterResource) source, (DaysPerMonthScheduledTriggerFilter) target);
                break;
            case TriggerFilterType.CronExpressionSchedule:
                ApplyToExistingModel((CronScheduledTriggerFilterResource) source, (CronScheduledTriggerFilter) target);
                break;
            case TriggerFilterType.OnceDailySchedule:
                ApplyToExistingModel((OnceDailyScheduledTriggerFilterResource) source, (OnceDailyScheduledTriggerFilter)target);
                break;
            case TriggerFilterType.ContinuousDailySchedule:
                ApplyToExistingModel((ContinuousDailyScheduledTriggerFilterResource) source, (ContinuousDailyScheduledTriggerFilter) target);
                break;
            case TriggerFilterType.FeedFilter:
                ApplyToExistingModel((FeedFilterResource) source, (FeedFilter)target);
                break;
            case TriggerFilterType.GitFilter:
                ApplyToExistingModel((GitFilterResource) source, (GitFilter)target);
                break;
            case TriggerFilterType.ArcFeedFilter:
                throw new InvalidOperationException("ARC Feed filters cannot be modified through this API");
            case TriggerFilterType.OnceDailyScheduleUtc:
            default:
                throw new InvalidOperationException($"The filter {source.FilterType} is not available through the API");
        }
    }

    /// <summary>
    /// Unlike ToMachineFilter, which passes groups and categories to a constructor, the update
    /// changes both together through ChangeEventGroupsAndCategories. Roles and environment IDs are
    /// then refreshed with ReplaceAll.
    /// </summary>
    public static void ApplyToExistingModel(MachineFilterResource source, MachineFilter target)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        target.ChangeEventGroupsAndCategories(
            GetMachineFilterEventGroups(source),
            GetMachineFilterEventCategories(source));

        target.Roles.ReplaceAll(source.Roles);
        target.EnvironmentIds.ReplaceAll(source.EnvironmentIds);
    }

    public static void ApplyToExistingModel(DailyScheduledTriggerFilterResource source, DailyScheduledTriggerFilter target)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Every daily setting, including RunType, is written through its own Change method in turn
        // rather than by rebuilding the filter.
        target.ChangeInterval(source.Interval);
        target.ChangeTimezone(source.Timezone);
        target.ChangeStartTime(source.StartTime);
        target.ChangeRunType(source.RunType);
        target.ChangeHourInterval(source.HourInterval);
        target.ChangeMinuteInterval(source.MinuteInterval);
    }

    public static void ApplyToExistingModel(DaysPerWeekScheduledTriggerFilterResource source, DaysPerWeekScheduledTriggerFilter target)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // StartTime is updated here along with the timezone and days of the week.
        target.ChangeStartTime(source.StartTime);
        target.ChangeTimezone(source.Timezone);
        // The seven booleans map one-to-one onto the resource's per-day flags, Monday first.
        target.ChangeDaysOfWeek(source.Monday, source.Tuesday, source.Wednesday, source.Thursday, source.Friday, source.Saturday, source.Sunday);
    }

    public static void ApplyToExistingModel(DaysPerMonthScheduledTriggerFilterResource source, DaysPerMonthScheduledTriggerFilter target)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // The schedule type is set first. Date of month, day number and day of week are all
        // written regardless of which type is chosen, so values the chosen type does not use are
        // still copied.
        target.ChangeMonthlyScheduleType(source.MonthlyScheduleType);
        target.ChangeStartTime(source.StartTime);
        target.ChangeTimezone(source.Timezone);
        target.ChangeDateOfMonth(source.DateOfMonth);
        target.ChangeDayNumberOfMonth(source.DayNumberOfMonth);
        target.ChangeDayOfWeek(source.DayOfWeek);
    }

    public static void ApplyToExistingModel(CronScheduledTriggerFilterResource source, CronScheduledTriggerFilter target)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Only the expression and the timezone are carried over.
        target.ChangeCronExpression(source.CronExpression);
        target.ChangeTimezone(source.Timezone);
    }

    public static void ApplyToExistingModel(OnceDailyScheduledTriggerFilterResource source, OnceDailyScheduledTriggerFilter target)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Start time, days of week and timezone are each replaced from the resource.
        target.ChangeStartTime(source.StartTime);
        target.ChangeDaysOfWeek(source.DaysOfWeek);
        target.ChangeTimezone(source.Timezone);
    }

    public static void ApplyToExistingModel(ContinuousDailyScheduledTriggerFilterResource source, ContinuousDailyScheduledTriggerFilter target)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Interval, days, timezone and the hour and minute intervals go through Change methods.
        target.ChangeInterval(source.Interval);
        target.ChangeDaysOfWeek(source.DaysOfWeek);
        target.ChangeTimezone(source.Timezone);
        target.ChangeHourInterval(source.HourInterval);
        target.ChangeMinuteInterval(source.MinuteInterval);
        // RunAfter and RunUntil are plain settable properties, assigned straight from the resource
        // after the Change calls.
        target.RunAfter = source.RunAfter;
        target.RunUntil = source.RunUntil;
    }

    /// <summary>
    /// The whole package list is refilled through ReplaceAll using the same per-item conversion as
    /// ToFeedFilter, so create and update produce identical package entries.
    /// </summary>
    public static void ApplyToExistingModel(FeedFilterResource source, FeedFilter target) =>
        target.Packages.ReplaceAll(source.Packages.Select(ToDeploymentActionSlugPackage));
    
    /// <summary>
    /// The sources list is refilled with the same ToGitTriggerSource conversion that ToGitFilter
    /// uses.
    /// </summary>
    public static void ApplyToExistingModel(GitFilterResource source, GitFilter target) =>
        target.Sources.ReplaceAll(source.Sources.Select(ToGitTriggerSource));

    /// <summary>
    /// Pairs a deployment action slug with a package reference. Both feed filter paths use it.
    /// </summary>
    static DeploymentActionSlugPackage ToDeploymentActionSlugPackage(DeploymentActionSlugPackageResource source) =>
        new(source.DeploymentActionSlug, source.PackageReference);

    /// <summary>
    /// Select is deferred, so ToEnum runs per item only when whoever receives the sequence
    /// enumerates it. The create path and the update path share this helper.
    /// </summary>
    static IEnumerable<EventGroup> GetMachineFilterEventGroups(MachineFilterResource source) =>
        source.EventGroups.Select(eg => eg.ToEnum<EventGroup>());

    /// <summary>
    /// Applies the same deferred ToEnum conversion to EventCategories that the group helper applies
    /// to EventGroups.
    /// </summary>
    static IEnumerable<EventCategory> GetMachineFilterEventCategories(MachineFilterResource source) =>
        source.EventCategories.Select(eg => eg.ToEnum<EventCategory>());

    /// <summary>
    /// Carries the action slug, the git dependency name and the include and exclude path lists into
    /// the model as given.
    /// </summary>
    static GitTriggerSource ToGitTriggerSource(GitTriggerSourceResource source) =>
        new(source.DeploymentActionSlug, source.GitDependencyName, source.IncludeFilePaths, source.ExcludeFilePaths);
}
