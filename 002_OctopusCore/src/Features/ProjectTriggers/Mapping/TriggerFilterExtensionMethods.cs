/*
 * Converts stored project-trigger filters into the API resource shapes returned to callers.
 * ToTriggerFilterResource reads the filter's FilterType, casts the source to the matching model
 * class and hands it to one per-type mapper; a type with no arm throws NotImplementedException.
 * Schedule mappers copy scalar fields into a new resource, while the machine, feed, Arc feed and
 * Git mappers build a new resource and fill its collections through ReplaceAll. Feed packages pass
 * through MapPackage, which rejects a package that has no deployment action slug.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using Octopus.Core.ShouldNeverHappen;

namespace Octopus.Core.Features.ProjectTriggers.Mapping;

public static class TriggerFilterExtensionMethods
{
    public static TriggerFilterResource ToTriggerFilterResource(this TriggerFilter source)
    {
        // Each arm's cast relies on FilterType agreeing with the runtime class. If, for example, a
        // FeedFilter instance reports GitFilter, the cast throws InvalidCastException instead of
        // reaching the NotImplementedException default.
        return source.FilterType switch
        {
            TriggerFilterType.MachineFilter => ToMachineFilterResource((MachineFilter)source),
            TriggerFilterType.DailySchedule => ToDailyScheduledTriggerFilterResource((DailyScheduledTriggerFilter)source),
            TriggerFilterType.DaysPerWeekSchedule => ToDaysPerWeekScheduledTriggerFilterResource((DaysPerWeekScheduledTriggerFilter)source),
            TriggerFilterType.DaysPerMonthSchedule => ToDaysPerMonthScheduledTriggerFilterResource((DaysPerMonthScheduledTriggerFilter)source),
            TriggerFilterType.CronExpressionSchedule => ToCronScheduledTriggerFilterResource((CronScheduledTriggerFilter)source),
            TriggerFilterType.OnceDailySchedule => ToOnceDailyScheduledTriggerFilterResource((OnceDailyScheduledTriggerFilter)source),
            TriggerFilterType.ContinuousDailySchedule => ToContinuousDailyScheduledTriggerFilterResource((ContinuousDailyScheduledTriggerFilter)source),
            TriggerFilterType.FeedFilter => ToFeedFilterResource((FeedFilter)source),
            TriggerFilterType.ArcFeedFilter => ToArcFeedFilterResource((ArcFeedFilter)source),
            TriggerFilterType.GitFilter => ToGitFilterResource((GitFilter)source),
            _ => throw new NotImplementedException($"The filter {source.FilterType} is not available through the API")
        };
    }

    public static MachineFilterResource ToMachineFilterResource(MachineFilter source)
    {
        var result = new MachineFilterResource();
        // Event groups and categories become their string names via ToString, so the resource
        // carries text rather than model values. Roles and environment ids pass through without
        // conversion.
        result.EventGroups.ReplaceAll(source.EventGroups.Select(eg => eg.ToString()));
        result.EventCategories.ReplaceAll(source.EventCategories.Select(ec => ec.ToString()));
        result.Roles.ReplaceAll(source.Roles);
        result.EnvironmentIds.ReplaceAll(source.EnvironmentIds);
        return result;
    }

    public static DailyScheduledTriggerFilterResource ToDailyScheduledTriggerFilterResource(DailyScheduledTriggerFilter source)
    {
        // Only the fields listed in this initializer reach the resource, so a field added to the
        // model filter stays out of the API until it is listed here.
        return new DailyScheduledTriggerFilterResource()
        {
            StartTime = source.StartTime,
            RunType = source.RunType,
            Interval = source.Interval,
            HourInterval = source.HourInterval,
            MinuteInterval = source.MinuteInterval,
            Timezone = source.Timezone
        };
    }

    public static DaysPerWeekScheduledTriggerFilterResource ToDaysPerWeekScheduledTriggerFilterResource(DaysPerWeekScheduledTriggerFilter source)
    {
        return new DaysPerWeekScheduledTriggerFilterResource()
        {
            Monday = source.Monday,
            Tuesday = source.Tuesday,
            Wednesday = source.Wednesday,
            Thursday = source.Thursday,
            Friday = source.Friday,
            Saturday = source.Saturday,
            Sunday = source.Sunday,
            Timezone = source.Timezone,
            StartTime = source.StartTime,
            RunType = source.RunType,
            Interval = source.Interval
        };
    }

    public static DaysPerMonthScheduledTriggerFilterResource ToDaysPerMonthScheduledTriggerFilterResource(DaysPerMonthScheduledTriggerFilter source)
    {
        // DateOfMonth, DayNumberOfMonth and DayOfWeek are all copied whatever MonthlyScheduleType
        // is set, so the resource also carries the fields that schedule type does not use.
        return new DaysPerMonthScheduledTriggerFilterResource()
        {
            StartTime = source.StartTime,
            Timezone = source.Timezone,
            DateOfMonth = source.DateOfMonth,
            DayNumberOfMonth = source.DayNumberOfMonth,
            DayOfWeek = source.DayOfWeek,
            MonthlyScheduleType = source.MonthlyScheduleType
        };
    }

    public static CronScheduledTriggerFilterResource ToCronScheduledTriggerFilterResource(CronScheduledTriggerFilter source)
    {
        return new CronScheduledTriggerFilterResource()
        {
            CronExpression = source.CronExpression,
            Timezone = source.Timezone
        };
    }

    public static OnceDailyScheduledTriggerFilterResource ToOnceDailyScheduledTriggerFilterResource(OnceDailyScheduledTriggerFilter source)
    {
        return new OnceDailyScheduledTriggerFilterResource()
        {
            StartTime = source.StartTime,
            Timezone = source.Timezone,
            DaysOfWeek = source.DaysOfWeek,
        };
    }

    public static ContinuousDailyScheduledTriggerFilterResource ToContinuousDailyScheduledTriggerFilterResource(ContinuousDailyScheduledTriggerFilter source)
    {
        return new ContinuousDailyScheduledTriggerFilterResource()
        {
            RunAfter = source.RunAfter,
            RunUntil = source.RunUntil,
            Timezone = source.Timezone,
            HourInterval = source.HourInterval,
            MinuteInterval = source.MinuteInterval,
            Interval = source.Interval,
            DaysOfWeek = source.DaysOfWeek,
        };
    }

    public static FeedFilterResource ToFeedFilterResource(FeedFilter source)
    {
        var result = new FeedFilterResource();
        // The explicit type arguments let the MapPackage method group bind as the projection. A
        // package with a null slug makes MapPackage throw DomainException, so no resource is
        // returned for the whole filter.
        result.Packages.ReplaceAll(source.Packages.Select<DeploymentActionSlugPackage, DeploymentActionSlugPackageResource>(MapPackage));
        return result;
    }

    public static ArcFeedFilterResource ToArcFeedFilterResource(ArcFeedFilter source)
    {
        var result = new ArcFeedFilterResource();
        // Arc feed packages are mapped inline from deployment action id and package reference id
        // into a package resource type from a separate message-contracts namespace. They skip
        // MapPackage, so its null-slug check does not apply here.
        result.Packages.ReplaceAll(source.Packages
            .Select(p =>
                new CalvaDor.MessageContracts.Features.Projects.DeploymentActionPackageResource()
                {
                    DeploymentAction = p.DeploymentActionId,
                    PackageReference = p.PackageReferenceId
                }));
        return result;
    }

    public static GitFilterResource ToGitFilterResource(GitFilter source)
    {
        var result = new GitFilterResource();
        // Each Git source becomes a GitTriggerSourceResource built positionally from slug,
        // dependency name, include paths and exclude paths, so the argument order must match that
        // constructor.
        result.Sources.ReplaceAll(source.Sources.Select(s => new GitTriggerSourceResource(s.DeploymentActionSlug, s.GitDependencyName, s.IncludeFilePaths, s.ExcludeFilePaths)));
        return result;
    }
    
    /// <summary>
    /// Turns one stored feed package into its API form and requires a non-null deployment action
    /// slug.
    /// </summary>
    static DeploymentActionSlugPackageResource MapPackage(DeploymentActionSlugPackage e)
    {
        if (e.DeploymentActionSlug is null)
        {
            // Records the unexpected state before failing. When a debugger is attached, execution
            // pauses there so the bad input can be inspected. The DomainException below is thrown
            // either way.
            ThisShouldNeverHappen.Since("2024-04-19")
                .But("A mapper was passed an invalid DeploymentActionSlugPackage.");
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }

            throw new DomainException("DeploymentActionSlug should never be null");
        }

        // The target-typed new builds a DeploymentActionSlugPackageResource from the slug, which
        // is known to be non-null here, and the package reference.
        return new(e.DeploymentActionSlug, e.PackageReference);
    }
}
