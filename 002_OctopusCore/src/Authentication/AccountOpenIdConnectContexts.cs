using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Authentication;

/// <summary>
/// Token context used when testing an account. This constructor does not call ChangeCustomClaims,
/// so account custom claims are not copied here.
/// </summary>
public class AccountTestOpenIdConnectContext : AccountOpenIdConnectContext
{
    public AccountTestOpenIdConnectContext(Space space, IAmAnAccount account)
        : base(OidcSubjectGenerator.AccountTest, space, account)
    {
    }

    /// <summary>
    /// With no OIDC details on the account, no subject keys are requested.
    /// </summary>
    public override IEnumerable<string> RequestedSubjectKeys
        => OidcAccountDetails?.AccountTestSubjectKeys ?? Array.Empty<string>();

    public override string ContextType => "test";
}

/// <summary>
/// Represents the context requesting an OpenIdConnect access token during a health check of a deployment target.
/// </summary>
public class HealthCheckOpenIdConnectContext(Space space, IAmAnAccount account, DeploymentTarget target)
    : AccountOpenIdConnectContext(OidcSubjectGenerator.HealthCheck, space, account, null, null, null, null, target, null, null)
{
    public override IEnumerable<string> RequestedSubjectKeys
        => base.OidcAccountDetails?.HealthCheckSubjectKeys ?? Array.Empty<string>();

    public override string ContextType => "health";
}

/// <summary>
/// Represents the context requesting an OpenIdConnect access token, used when sending the access token to a deployment step.
/// </summary>
public class ExecutionOpenIdConnectContext : AccountOpenIdConnectContext
{
    /// <summary>
    /// Token context for a deployment or runbook run, carrying project, environment, tenant and
    /// runbook scope.
    /// </summary>
    public ExecutionOpenIdConnectContext(Space space, IAmAnAccount account, Project project, ProjectGroup projectGroup, DeploymentEnvironmentBase environment, Tenant tenant, ExecutionType? typeOfExecution, Runbook? runbook)
        : base(OidcSubjectGenerator.Execution, space, account, project, projectGroup, environment, tenant, null, typeOfExecution, runbook)
    {
    }

    public override IEnumerable<string> RequestedSubjectKeys
        => base.OidcAccountDetails?.DeploymentSubjectKeys ?? Array.Empty<string>();

    /// <summary>
    /// A null or other execution type yields "unknown" rather than throwing.
    /// </summary>
    public override string ContextType => TypeOfExecution switch
    {
        ExecutionType.Deployment => "deployment",
        ExecutionType.Runbook => "runbook",
        _ => "unknown"
    };
}

/// <summary>
/// Represents any context that requires an account
/// </summary>
public abstract class AccountOpenIdConnectContext : OpenIdConnectContext, IAccountOpenIdConnectContext
{
    protected AccountOpenIdConnectContext(OidcSubjectGenerator.SubjectKeyConfig config, Space space, IAmAnAccount account) : base(config, space)
    {
        Account = account;
        // This overload leaves EvaluatedCustomClaims empty, since ChangeCustomClaims is not
        // called.
        OidcAccountDetails = account.Details as IOpenIdConnectAccountDetails;
    }

    protected AccountOpenIdConnectContext(OidcSubjectGenerator.SubjectKeyConfig config, Space space, IAmAnAccount account, Project? project, ProjectGroup? projectGroup, DeploymentEnvironmentBase? environment, Tenant? tenant, DeploymentTarget? deploymentTarget, ExecutionType? typeOfExecution, Runbook? runbook)
        : base(config, space, project, projectGroup, environment, tenant, deploymentTarget, typeOfExecution, runbook)
    {
        Account = account;
        OidcAccountDetails = account.Details as IOpenIdConnectAccountDetails;
        // Copies the account's custom claims into a new dictionary, so later changes to
        // EvaluatedCustomClaims do not alter the account details. Null details give an empty
        // dictionary.
        ChangeCustomClaims(OidcAccountDetails?.CustomClaims.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
    }

    public IAmAnAccount? Account { get; }

    /// <summary>
    /// Account specific details will be available as it will be for the linked account
    /// </summary>
    public IOpenIdConnectAccountDetails? OidcAccountDetails { get; }
}
