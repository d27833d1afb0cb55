/*
 * Bundles an OIDC account's id, its platform-hub flag and its custom claims with the execution's
 * OIDC context. Pass-through properties expose the context's space, project, environment, tenant,
 * execution type, snapshot and owner. Both factories return null for accounts that are not OIDC.
 * The ActionCommand overload first builds the execution context from the command's deployment and
 * the account's own custom claims, then defers to the other overload.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public record AccountOidcContext(string AccountId, bool IsPlatformHubAccount, ExecutionOidcContext ExecutionContext, Dictionary<string, string> CustomClaims)
{
    public SpaceId? SpaceId => ExecutionContext.SpaceId;
    public ProjectId? ProjectId => ExecutionContext.ProjectId;
    public DeploymentEnvironmentId? EnvironmentId => ExecutionContext.EnvironmentId;
    public TenantId? TenantId => ExecutionContext.TenantId;
    public ExecutionType ExecutionType => ExecutionContext.ExecutionType;
    public ExecutionSnapshotId? ExecutionSnapshotId => ExecutionContext.ExecutionSnapshotId;
    public ExecutionOwnerId? ExecutionOwnerId => ExecutionContext.ExecutionOwnerId;
    /// <summary>
    /// Returns the same dictionary instance as CustomClaims, so a change made through either name
    /// shows through both.
    /// </summary>
    public Dictionary<string, string> AccountCustomClaims => CustomClaims;

    public static AccountOidcContext? Create(AccountReadModel accountReadModel, ExecutionOidcContext executionOidcContext)
    {
        if (!accountReadModel.IsOidc)
        {
            return null;
        }

        // The claims are copied into a new dictionary, so adding or removing entries here leaves
        // the execution context's dictionary untouched.
        return new(accountReadModel.Id, accountReadModel.IsPlatformHubAccount, executionOidcContext, new Dictionary<string, string>(executionOidcContext.CustomClaims));
    }

    public static AccountOidcContext? Create(AccountReadModel accountReadModel, ActionCommand command)
    {
        var executionOidcContext = ExecutionOidcContext.Create(command.Deployment, accountReadModel.OidcCustomClaims);
        return Create(accountReadModel, executionOidcContext);
    }
}
