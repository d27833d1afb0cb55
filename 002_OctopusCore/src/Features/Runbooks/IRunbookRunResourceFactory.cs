/*
 * Declares an async factory that builds run resources for one runbook across the given
 * environments and tenants, with machine targeting, form values, skipped actions, scheduling and
 * run options. It returns a sequence, so one call can yield several runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.DebugMode;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Runbooks;

public interface IRunbookRunResourceFactory
{
    /// <summary>
    /// queueTime, queueTimeExpiry, useGuidedFailure, debugMode, priorityMode and
    /// runbookSnapshotNameOrId are nullable and may be passed as null, and form values may also be
    /// null.
    /// </summary>
    Task<IEnumerable<RunbookRunResource>> CreateRunsFor(
        RunbookIdentifier runbookId,
        DeploymentEnvironmentId[] environmentIds,
        CalvaDor.MessageContracts.Features.Tenants.TenantId[] tenantIds,
        string[] tenantTagNames,
        string[] specificMachineIds,
        string[] excludeMachineIds,
        IReadOnlyDictionary<string, string?> forms,
        ReferenceCollection skipActions,
        DateTimeOffset? queueTime,
        DateTimeOffset? queueTimeExpiry,
        bool forcePackageDownload,
        bool? useGuidedFailure,
        DebugMode? debugMode,
        PriorityMode? priorityMode,
        bool failTargetDiscovery,
        string? runbookSnapshotNameOrId,
        Runbook runbook,
        ChangeRequestSettings[] changeRequestSettings,
        CancellationToken cancellationToken);
}
