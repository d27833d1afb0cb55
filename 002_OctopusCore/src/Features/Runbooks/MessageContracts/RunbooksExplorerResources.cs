/*
 * Defines the data shapes for a runbooks dashboard. Each item summarizes one runbook run: its
 * snapshot, who ran it, task timing and state, pending interruptions, and an optional Git ref and
 * commit. The progression resource groups these items in a string-keyed dictionary alongside a
 * list of environments.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class RunbooksDashboardItemResource : Resource
    {
        public ProjectId ProjectId { get; set; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public string RunbookSnapshotId { get; set; }
        public string RunbookSnapshotName { get; set; }
        public string RunbookSnapshotNotes { get; set; }
        public string RunName { get; set; }
        public string RunBy { get; set; }
        public string RunbookId { get; set; }
        public string TaskId { get; set; }
        public TenantId TenantId { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset QueueTime { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? CompletedTime { get; set; }
        public TaskState State { get; set; }
        /// <summary>
        /// The list starts empty rather than null, so HasPendingInterruptions can count it without
        /// a check. It must not be set to null, or that property throws.
        /// </summary>
        public List<InterruptionType> PendingInterruptionTypes { get; set; } = new();

        /// <summary>
        /// This value is computed on each read rather than stored, so it stays in step with the
        /// list: one interruption gives true, none gives false.
        /// </summary>
        public bool HasPendingInterruptions => PendingInterruptionTypes.Count > 0;
        public bool HasWarningsOrErrors { get; set; }
        public string ErrorMessage { get; set; }
        public string Duration { get; set; }
        public bool IsCompleted { get; set; }
        
        /// <summary>
        /// GitReference has no initializer and stays null until it is assigned.
        /// </summary>
        public RunbooksDashboardItemResourceGitReference GitReference { get; set; }
    }
    
    /// <summary>
    /// A plain pair of strings holding a Git ref and a commit for a dashboard item.
    /// </summary>
    public class RunbooksDashboardItemResourceGitReference
    {
        public string GitRef { get; set; }
        public string GitCommit { get; set; }
    }

    [MessageContract]
    public class RunbooksProgressionResource : Resource
    {
        /// <summary>
        /// Neither collection on the progression resource has an initializer, so both are null
        /// until assigned.
        /// </summary>
        public List<ReferenceDataItem> Environments { get; set; } 
        public Dictionary<string, List<RunbooksDashboardItemResource>> RunbookRuns { get; set; } 
    }
}
