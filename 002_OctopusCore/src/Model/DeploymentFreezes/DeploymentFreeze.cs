/*
 * Deployment freeze aggregate: a named period, which may recur, that applies to projects with
 * their environments and to tenant, project and environment triples. Name, start and end are plain
 * properties. Description, schedule and both scopes sit in a private JsonColumn object behind
 * NotMapped properties. The public constructor runs the same Change methods used for later edits,
 * and GetStatus derives a status string from scopes, schedule and time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;
using Octopus.Time;

namespace Octopus.Core.Model.DeploymentFreezes;

public class DeploymentFreeze : Aggregate, IDocument<DeploymentFreezeId>, ICanBePersisted, INamed
{
    private JsonColumn Json { get; set; } = new();

    /// <summary>
    /// Assigns every value directly and skips the checks in the Change methods, so the given data
    /// is taken as it is.
    /// </summary>
    private DeploymentFreeze(DeploymentFreezeId id, string name, DateTimeOffset startDate, DateTimeOffset endDate, JsonColumn json)
    {
        Id = id;
        Name = name;
        StartDate = startDate;
        EndDate = endDate;
        Json = json;
    }

    public DeploymentFreeze(
        DeploymentFreezeId id,
        string name,
        DateTimeOffset start,
        DateTimeOffset end,
        Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironmentScopes,
        ReferenceCollection<TenantProjectEnvironment> tenantProjectEnvironmentScopes,
        RecurringSchedule recurringSchedule,
        string ownerId = null)
    {
        Id = id;
        OwnerId = ownerId;

        ChangeName(name);
        ChangePeriod(start, end);
        ChangeRecurringSchedule(recurringSchedule);

        // A null project scope becomes an empty dictionary, which ChangeEnvironmentScopes accepts
        // as no project scoping.
        projectEnvironmentScopes ??= new Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>>();

        // Drops repeated tenant, project and environment triples by comparing their underlying
        // values and keeping the first. For example, (T1,P1,E1), (T1,P1,E1), (T1,P1,E2) leaves two
        // entries. A null collection becomes empty.
        tenantProjectEnvironmentScopes = new ReferenceCollection<TenantProjectEnvironment>(tenantProjectEnvironmentScopes?.DistinctBy(x => (x.TenantId.Value, x.ProjectId.Value, x.EnvironmentId.Value)) ?? []);

        ChangeEnvironmentScopes(projectEnvironmentScopes, tenantProjectEnvironmentScopes);
    }

    public DeploymentFreezeId Id { get; private set; }
    public string Name { get; private set; }  
    public DateTimeOffset StartDate { get; private set; }
    public DateTimeOffset EndDate { get; private set; }
    public string OwnerId { get; set; }

    // Mapped to JSON column
    [NotMapped]
    public string Description
    {
        get => Json.Description;
        private set => Json.Description = value;
    }

    // Mapped to JSON column
    [NotMapped]
    public RecurringSchedule? RecurringSchedule
    {
        get => Json.RecurringSchedule;
        private set => Json.RecurringSchedule = value;
    }
    
    [NotMapped]
    public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironmentScope
    {
        get => Json.ProjectEnvironmentScope;
        private set => Json.ProjectEnvironmentScope = value;
    }

    [NotMapped]
    public ReferenceCollection<TenantProjectEnvironment> TenantProjectEnvironmentScope
    {
        get => Json.TenantProjectEnvironmentScope;
        private set => Json.TenantProjectEnvironmentScope = value;
    }

    [JsonIgnore]
    public ReferenceCollection<ProjectId> ProjectIds => new(ProjectEnvironmentScope.Keys);

    [JsonIgnore]
    public ReferenceCollection<TenantId> TenantIds => new(TenantProjectEnvironmentScope.Select(t => t.TenantId).Distinct());

    [JsonIgnore]
    public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds => new(ProjectEnvironmentScope.Select(p => p.Value).SelectMany(s => s).Union(TenantProjectEnvironmentScope.Select(t => t.EnvironmentId)).Distinct());

    [JsonIgnore]
    public bool IsUnscoped => ProjectEnvironmentScope.Count == 0 && TenantProjectEnvironmentScope.Count == 0;

    [MemberNotNull(nameof(Name))]
    public void ChangeName(string name)
    {
        Ensure.NameIsValid(name, nameof(Name));
        Name = name;
    }

    public void ChangeDescription(string description)
    {
        // The description passes through TrimAndVerifyLengthLessThan with a limit of 10240 before
        // it is stored.
        Description = description.TrimAndVerifyLengthLessThan(10240);
    }

    public void ChangePeriod(DateTimeOffset start, DateTimeOffset end)
    {
        // An end equal to the start is rejected too; the check runs before assignment, so a failed
        // call keeps the old period.
        if (end <= start)
            throw new DomainException("The end date must be after the start date");

        StartDate = start;
        EndDate = end;
    }

    public void ChangeRecurringSchedule(RecurringSchedule recurringSchedule)
    {
        RecurringSchedule = recurringSchedule;
    }

    [MemberNotNull(nameof(ProjectEnvironmentScope))]
    public void ChangeProjectEnvironmentScopes(Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironmentScopes)
    {
        // An empty dictionary is stored as it is and clears project scoping; this method never
        // touches the tenant scope.
        if (projectEnvironmentScopes.Keys.Count == 0)
        {
            ProjectEnvironmentScope = projectEnvironmentScopes;
            return;
        }
        
        // Each project key needs at least one environment, otherwise it throws and the previous
        // scope stays.
        if (projectEnvironmentScopes.Values.Any(e => e.None()))
            throw new DomainException("ProjectEnvironmentScope must contain the id of at least one environment for each project to freeze");

        ProjectEnvironmentScope = projectEnvironmentScopes;
    }

    [MemberNotNull(nameof(ProjectEnvironmentScope), nameof(TenantProjectEnvironmentScope))]
    public void ChangeEnvironmentScopes(
        Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironmentScopes,
        ReferenceCollection<TenantProjectEnvironment> tenantProjectEnvironmentScopes)
    {
        // Both scopes are validated before either is assigned, so a throw leaves both old scopes
        // unchanged.
        if (projectEnvironmentScopes.Count > 0)
        {
            if (projectEnvironmentScopes.Values.Any(e => e.None()))
                throw new DomainException("ProjectEnvironmentScope must contain the id of at least one environment for each project to freeze");            
        }

        if (tenantProjectEnvironmentScopes.Count > 0)
        {
            if (tenantProjectEnvironmentScopes.Any(e => e.ProjectId == null || e.EnvironmentId == null || e.TenantId == null))
                throw new DomainException("Invalid TenantProjectEnvironmentScope: TenantId, ProjectId, and EnvironmentId are all required and cannot be null");
        }

        // The caller's own dictionary and collection instances are stored, so later changes the
        // caller makes to them change this freeze's scopes too.
        ProjectEnvironmentScope = projectEnvironmentScopes;
        TenantProjectEnvironmentScope = tenantProjectEnvironmentScopes;
    }

    /// <summary>
    /// Gets the status of the deployment freeze:
    /// - Active means current effective date/time is within current start/end Period. This also takes into consideration RecurringSchedules. If deployment freeze is NOT recurring, effective
    /// date will not affect the status, as it will only ever be the current time (when this method is called), or will fail the first condition of: Is there a recurring schedule?
    /// - Unscoped means it has no scoping (no projects, environments or tenants associated with it) so it won't do anything until you attach a scope
    /// - Scheduled means the deployment freeze has not started yet, simple as that. This ignores recurring schedules.
    ///   - This also checks for an upcoming deployment freeze.
    /// - Expired means the end date has passed; otherwise the deployment freeze is Active
    /// 
    /// If effectiveDate is specified, this is calculated at a certain date in the future. This only works if RecurringSchedule != null
    /// </summary>
    public string GetStatus(IClock clock, DateTimeOffset? effectiveDate = null)
    {
        if (IsUnscoped)
            return "Unscoped";
        // Checks run in a fixed order and the first match wins. Without a schedule, with start at
        // hour 10 and end at hour 20: hour 5 gives Scheduled, hour 25 gives Expired, hour 15 gives
        // Active, and exactly hour 20 also gives Active, since only a later time counts as
        // expired.
        var now = effectiveDate ?? clock.GetUtcTime();
        if (RecurringSchedule?.IsWithinSchedule(now, StartDate, EndDate) ?? false)
            return "Active";
        // Any non-null result from GetUpcomingScheduleDates gives Scheduled, ahead of the Expired
        // check below.
        if (now < StartDate || RecurringSchedule?.GetUpcomingScheduleDates(now, StartDate, EndDate) != null)
            return "Scheduled";
        if (now > EndDate)
            return "Expired";
        
        return "Active";
    }

    public void ValidatePeriod(IClock clock)
    {
        var utcNow = clock.GetUtcTime();
        // Only the end is compared with the current UTC time; an end equal to now fails, and a
        // start in the past is allowed.
        if (EndDate <= utcNow)
            throw new DomainException("The end date must be set in the future");
    }

    public bool HasPeriodChanged(DateTimeOffset newStart, DateTimeOffset newEnd)
    {
        // DateTimeOffset equality compares the UTC instant, so the same moment written with
        // another offset counts as unchanged.
        return newStart != StartDate || newEnd != EndDate;
    }

    public class JsonColumn : IDeepCloneable<JsonColumn>
    {
        public string Description { get; set; }
        public RecurringSchedule? RecurringSchedule { get; set; }
        /// <summary>
        /// Scope properties start as empty collections, so a fresh column returns empty scopes
        /// rather than null.
        /// </summary>
        public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironmentScope { get; set; } = new();
        public ReferenceCollection<TenantProjectEnvironment> TenantProjectEnvironmentScope { get; set; } = new();

        public JsonColumn DeepClone()
        {
            return new JsonColumn
            {
                Description = Description,
                RecurringSchedule = RecurringSchedule,
                ProjectEnvironmentScope = ProjectEnvironmentScope.Select(x => (x.Key, new ReferenceCollection<DeploymentEnvironmentId>(x.Value))).ToDictionary(),
                TenantProjectEnvironmentScope = new ReferenceCollection<TenantProjectEnvironment>(TenantProjectEnvironmentScope)
            };
        }
    }
}
