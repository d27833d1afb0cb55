/*
 * Carries the identifiers of one execution, plus extra string claims, as a single value. It is
 * built from an IExecution by copying its space, project, environment, tenant, type, snapshot and
 * owner ids.
 */
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Executions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public record ExecutionOidcContext(
        SpaceId SpaceId,
        ProjectId ProjectId,
        DeploymentEnvironmentId EnvironmentId,
        TenantId TenantId,
        ExecutionType ExecutionType,
        ExecutionSnapshotId ExecutionSnapshotId,
        ExecutionOwnerId ExecutionOwnerId,
        Dictionary<string, string> CustomClaims)
        {
            /// <summary>
            /// Copies the ids straight from the execution. A null customClaims becomes a new empty
            /// dictionary, so a context built here always has a CustomClaims map to read.
            /// </summary>
            public static ExecutionOidcContext Create(IExecution execution, Dictionary<string, string>? customClaims = null)
            {
                return new ExecutionOidcContext(
                    execution.SpaceId,
                    execution.ProjectId,
                    execution.EnvironmentId,
                    execution.TenantId,
                    execution.ExecutionType,
                    execution.ExecutionSnapshotId,
                    execution.ExecutionOwnerId,
                    customClaims ?? new Dictionary<string, string>());
            }
        }
}
