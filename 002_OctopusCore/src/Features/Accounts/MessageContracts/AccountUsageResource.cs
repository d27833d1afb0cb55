using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Accounts.MessageContracts;

/// <summary>
/// Where an account is used: the deployment processes, runbook processes and runbook snapshots
/// whose steps reference it, the releases that captured it, the deployment targets that sign in
/// with it, the variable sets (library and project) and tenant variables that hold it. Every
/// collection starts empty.
/// </summary>
public class AccountUsageResource
{
    public ICollection<StepUsage> DeploymentProcesses { get; set; } = new List<StepUsage>();

    public ICollection<RunbookStepUsage> RunbookProcesses { get; set; } = new List<RunbookStepUsage>();

    public ICollection<RunbookSnapshotUsage> RunbookSnapshots { get; set; } = new List<RunbookSnapshotUsage>();

    public ICollection<ReleaseUsage> Releases { get; set; } = new List<ReleaseUsage>();

    public ICollection<TargetUsageEntry> Targets { get; set; } = new List<TargetUsageEntry>();

    public ICollection<LibraryVariableSetUsageEntry> LibraryVariableSets { get; set; } = new List<LibraryVariableSetUsageEntry>();

    public ICollection<ProjectVariableSetUsage> ProjectVariableSets { get; set; } = new List<ProjectVariableSetUsage>();

    public ICollection<ProjectTenantVariableUsage> ProjectTenantVariables { get; set; } = new List<ProjectTenantVariableUsage>();

    public ICollection<CommonTenantVariableUsage> CommonTenantVariables { get; set; } = new List<CommonTenantVariableUsage>();
}
