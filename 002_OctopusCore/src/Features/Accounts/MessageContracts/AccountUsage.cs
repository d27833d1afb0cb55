using System.Collections.Generic;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Accounts.MessageContracts;

/// <summary>
/// Shared shape for step usage: one project and the steps in it that reference the account. Steps
/// starts as an empty list, not null.
/// </summary>
public class StepUsageBase
{
    public StepUsageBase() => Steps = new List<StepUsageEntry>();

    public string? ProjectName { get; set; }
    public string? ProjectId { get; set; }
    public string? ProjectSlug { get; set; }
    public ICollection<StepUsageEntry> Steps { get; set; }
}

/// <summary>
/// Step usage inside a runbook's process. ProcessId and RunbookId locate the runbook within the
/// project named on the base type.
/// </summary>
public class RunbookStepUsage : StepUsageBase
{
    public string? ProcessId { get; set; }
    public string? RunbookId { get; set; }
    public string? RunbookName { get; set; }
}

public class TargetUsageEntry
{
    public string? TargetName { get; set; }
    public string? TargetId { get; set; }
}

// There are two types of library variable set entry usage.  It could be used in a library variable set containing
// variables with prompted values or it could be used in a deployment process. This type is used for the prompted
// values within a library variable set.
public class LibraryVariableSetUsageEntry
{
    public string? LibraryVariableSetId { get; set; }
    public string? LibraryVariableSetName { get; set; }
}

/// <summary>
/// Releases that reference the account, grouped per project. Releases starts as an empty list, not
/// null.
/// </summary>
public class ReleaseUsage
{
    public ReleaseUsage() => Releases = new List<ReleaseUsageEntry>();

    public string? ProjectName { get; set; }
    public string? ProjectId { get; set; }
    public ICollection<ReleaseUsageEntry> Releases { get; set; }
}

public class ReleaseUsageEntry
{
    // Note: The ReleaseId can be resolved to the release, however we need the VersionNumber for the error message,
    // which is also the release name, so we get that here as well.
    public ReleaseId? ReleaseId { get; set; }
    public string? ReleaseVersion { get; set; }
}

public class StepUsage : StepUsageBase
{
}

public class StepUsageEntry
{
    public string? StepName { get; set; }
    public string? StepId { get; set; }
}

/// <summary>
/// Runbook snapshots that reference the account, grouped per runbook. ProjectId is typed here,
/// while the step usage types keep it as a string.
/// </summary>
public class RunbookSnapshotUsage
{
    public RunbookSnapshotUsage() => Snapshots = new List<RunbookSnapshotUsageEntry>();

    public string? RunbookId { get; set; }
    public string? RunbookName { get; set; }
    public string? ProjectName { get; set; }
    public ProjectId? ProjectId { get; set; }
    public ICollection<RunbookSnapshotUsageEntry> Snapshots { get; set; }
}

public class RunbookSnapshotUsageEntry
{
    public string? SnapshotId { get; set; }
    public string? SnapshotName { get; set; }
}

/// <summary>
/// For one tenant, each project whose tenant variables reference the account, along with the ids of
/// those variables.
/// </summary>
public class ProjectTenantVariableUsage
{
    public ProjectTenantVariableUsage() => Projects = new List<ProjectTenantVariableEntry>();

    public TenantId? TenantId { get; set; }
    public ICollection<ProjectTenantVariableEntry> Projects { get; set; }
}

// Variables that are used for each tenant of a project
public class ProjectTenantVariableEntry
{
    public ProjectTenantVariableEntry() => TenantVariableIds = new List<string>();

    public ProjectId? ProjectId { get; set; }
    public ICollection<string> TenantVariableIds { get; set; }
}

// Variables that are shared across all tenants
public class CommonTenantVariableUsage
{
    public CommonTenantVariableUsage() => LibraryVariableSets = new List<CommonTenantVariableUsageEntry>();

    public TenantId? TenantId { get; set; }
    public ICollection<CommonTenantVariableUsageEntry> LibraryVariableSets { get; set; }
}

/// <summary>
/// One library variable set, and the tenant variable within it that references the account.
/// </summary>
public class CommonTenantVariableUsageEntry
{
    public LibraryVariableSetId? LibraryVariableSetId { get; set; }
    public string? TenantVariableId { get; set; }
}
