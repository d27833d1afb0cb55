/*
 * Holds the data that every token-request context shares. This covers the allowed and default
 * subject keys from a subject key config, the space, and optional project, project group,
 * environment, tenant, deployment target, execution type and runbook. The shorter constructors
 * chain to the full one and pass null for whatever they omit. Subclasses say which subject keys
 * they request and what context type they are. Custom claims start as an empty dictionary and are
 * replaced as a whole by ChangeCustomClaims.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Features.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Authentication;

/// <summary>
/// Represents an context for OpenIdConnect token request flow in Octopus
/// </summary>
public abstract class OpenIdConnectContext : IOpenIdConnectContext
{
    protected OpenIdConnectContext(OidcSubjectGenerator.SubjectKeyConfig config, Space? space, Project? project, ProjectGroup? projectGroup, DeploymentEnvironmentBase? environment, Tenant? tenant, DeploymentTarget? deploymentTarget, ExecutionType? typeOfExecution, Runbook? runbook)
    {
        DefaultSubjectKeys = config.DefaultKeys;
        AllowedSubjectKeys = config.AllowedKeys;
        Space = space;
        Project = project;
        ProjectGroup = projectGroup;
        Environment = environment;
        Tenant = tenant;
        DeploymentTarget = deploymentTarget;
        TypeOfExecution = typeOfExecution;
        Runbook = runbook;
    }

    /// <summary>
    /// Leaves the space and every scope field null; the SMTP context uses this form.
    /// </summary>
    protected OpenIdConnectContext(OidcSubjectGenerator.SubjectKeyConfig config)
        : this(config, null, null, null, null, null, null, null, null)
    {
    }

    /// <summary>
    /// Sets only the space; the scope fields stay null.
    /// </summary>
    protected OpenIdConnectContext(OidcSubjectGenerator.SubjectKeyConfig config, Space? space)
        : this(config, space, null, null, null, null, null, null, null)
    {
    }

    public IEnumerable<string> AllowedSubjectKeys { get; private set; }
    public IEnumerable<string> DefaultSubjectKeys { get; }
    public Space Space { get; }
    public Project? Project { get; }
    public ProjectGroup? ProjectGroup { get; }
    public DeploymentEnvironmentBase? Environment { get; }
    public Tenant? Tenant { get; }
    public DeploymentTarget? DeploymentTarget { get; }
    public ExecutionType? TypeOfExecution { get; }
    public Runbook? Runbook { get; }

    /// <summary>
    /// After custom generators are utilised the ultimate value of the claims are stored here only.
    /// </summary>
    public Dictionary<string, string> EvaluatedCustomClaims { get; private set; } = new Dictionary<string, string>();

    public void ChangeCustomClaims(Dictionary<string, string>? customClaims)
    {
        // Null becomes a fresh empty dictionary, so this property is never null. A non-null
        // argument is stored as the same dictionary instance, not copied.
        EvaluatedCustomClaims = customClaims ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// Subject keys a subclass asks to include, usually taken from account, feed or fixed settings.
    /// </summary>
    public abstract IEnumerable<string> RequestedSubjectKeys { get; }

    public abstract string ContextType { get;  }
}
