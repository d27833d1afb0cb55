/*
 * Creates runbook runs for a runbook across one or more environments and returns them as a
 * read-only list. Only the runbook identifier, the environment ids and the cancellation token are
 * required. Every other setting is an optional parameter with a default, so callers name just the
 * options they need.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Itsm;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy;

/// <summary>
/// When optional arguments are left out, forcePackageDownload, useDefaultSnapshot and
/// failTargetDiscovery are false. useGuidedFailure, queueTime and queueTimeExpiry are null, so they
/// can stay unset rather than false or a fixed time. Every reference-typed option, such as
/// tenantIds, tenantTagNames, the machine id filters, skipActions, formValues, parentServerTaskId
/// and changeRequestSettings, is null.
/// </summary>
public interface IRunbookRunCreator
{
    /// <summary>
    /// Creates a collection of <see cref="RunbookRun"/>
    /// </summary>
    Task<IReadOnlyList<RunbookRun>> Create(RunbookIdentifier runbookId,
                                           DeploymentEnvironmentId[] environmentIds,
                                           CancellationToken cancellationToken,
                                           bool forcePackageDownload = default,
                                           bool useDefaultSnapshot = default,
                                           bool? useGuidedFailure = default,
                                           DebugModeValue debugMode = null,
                                           PriorityModeValue priorityMode = null,
                                           bool failTargetDiscovery = false,
                                           string runbookSnapshotNameOrId = null,
                                           string comments = null,
                                           TenantId[] tenantIds = null,
                                           DateTimeOffset? queueTime = default,
                                           DateTimeOffset? queueTimeExpiry = default,
                                           string[] tenantTagNames = null,
                                           string[] specificMachineIds = null,
                                           string[] excludedMachineIds = null,
                                           string[] skipActions = null,
                                           Dictionary<string, string> formValues = null,
                                           ServerTaskId parentServerTaskId = null,
                                           ChangeRequestSettings[] changeRequestSettings = null);
}
