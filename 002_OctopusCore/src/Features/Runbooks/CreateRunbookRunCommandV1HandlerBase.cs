/*
 * Turns a create-runbook-run command into server tasks by resolving the project, environments,
 * tenants and runbook and then starting one run per target. The project, environments and tenants
 * are looked up by name through the mediator, while subclasses supply the runbook lookup and the
 * actual run creation. The project is validated before anything else is fetched. When no tenants
 * result, one untenanted run covers every environment; otherwise each connected tenant gets its
 * own run over its matching environments.
 */
using Octopus.Core.Features.Runbooks.CreateGitRunbooks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

#nullable enable

namespace Octopus.Core.Features.Runbooks;

public abstract class CreateRunbookRunCommandV1HandlerBase<TCommand, TResponse> where TCommand : CreateRunbookRunCommandV1Base<TCommand, TResponse>
{
    readonly IMediator mediator;
    readonly ILogger log;
    readonly IClock clock;

    public CreateRunbookRunCommandV1HandlerBase(
        IMediator mediator,
        ILogger log,
        IClock clock)
    {
        this.mediator = mediator;
        this.log = log;
        this.clock = clock;
    }

    /// <summary>
    /// An empty tenant array, whether no tenants were named or tagged or filtering removed them
    /// all, leads to a single run with a null tenant.
    /// </summary>
    public async Task<RunRunbookServerTask[]> CreateRunbookRuns(TCommand command, CancellationToken cancellationToken)
    {
        var project = await GetProject(command, cancellationToken);
        ValidateProjectState(project);

        var environmentIds = await GetEnvironmentIds(command, cancellationToken);

        var tenants = await GetTenants(command, cancellationToken);
        var runbook = await GetRunbook(command, cancellationToken);

        LogScheduledRunbookRun(command);

        if (tenants.Length != 0)
        {
            return await RunRunbookForTenants(command, project, environmentIds, tenants, runbook, cancellationToken);
        }

        return await RunRunbook(command, project, environmentIds, runbook, cancellationToken);
    }

    protected abstract Task<RunbookResource> GetRunbook(TCommand command, CancellationToken cancellationToken);
    /// <summary>
    /// Called once with a null tenant and all environment ids, or once per qualifying tenant with
    /// only that tenant's environment subset.
    /// </summary>
    protected abstract Task<List<RunRunbookServerTask>> RunRunbookAndReturnServerTasks(TCommand command, ProjectResource project, RunbookResource runbook, TenantResource? tenant, DeploymentEnvironmentId[] environmentIds, CancellationToken cancellationToken);

    async Task<RunRunbookServerTask[]> RunRunbook(
        TCommand command,
        ProjectResource project,
        DeploymentEnvironmentId[] environmentIds,
        RunbookResource runbook,
        CancellationToken cancellationToken)
    {
        return (await RunRunbookAndReturnServerTasks(command, project, runbook, null, environmentIds, cancellationToken)).ToArray();
    }

    /// <summary>
    /// The default does nothing; an override can throw to reject the project before environments,
    /// tenants or the runbook are fetched.
    /// </summary>
    protected virtual void ValidateProjectState(ProjectResource project)
    {
    }

    async Task<ProjectResource> GetProject(TCommand command, CancellationToken cancellationToken)
    {
        return (await mediator.Request<GetProjectByNameRequest, GetProjectByNameResponse>(new GetProjectByNameRequest(command.ProjectName), cancellationToken)).Resource;
    }

    async Task<DeploymentEnvironmentId[]> GetEnvironmentIds(TCommand command, CancellationToken cancellationToken)
    {
        // Each returned resource id is converted to a DeploymentEnvironmentId, keeping the order
        // of the response.
        return (await mediator.Request<GetDeploymentEnvironmentsByNamesRequest, GetDeploymentEnvironmentsByNamesResponse>(new GetDeploymentEnvironmentsByNamesRequest(command.EnvironmentNames), cancellationToken)).Resources
            .Select(e => e.Id.ToDeploymentEnvironmentId())
            .ToArray();
    }

    /// <summary>
    /// Named tenants are fetched first, then tag-matched tenants are added. The disabled filter
    /// runs only when tags are present, so it then also drops disabled named tenants.
    /// </summary>
    async Task<TenantResource[]> GetTenants(TCommand command, CancellationToken cancellationToken)
    {
        var tenants = Array.Empty<TenantResource>();

        if (command.Tenants.Any())
        {
            var r = await mediator.Request<GetTenantsByNamesRequest, GetTenantsByNamesResponse>(new GetTenantsByNamesRequest(command.Tenants), cancellationToken);
            tenants = r.Resources;
        }

        if (command.TenantTags.Any())
        {
            var taggedTenants = (await mediator.Request<GetTenantsByTagsRequestV1, GetTenantsByTagsResponseV1>(
                    new GetTenantsByTagsRequestV1(command.TenantTags.Select(t => t.Value.ToTagCanonicalIdOrName()).ToArray()), cancellationToken))
                .Resources;
            // Tagged tenants whose Id is already among the named ones are skipped, for example
            // named [A] and tagged [A, B, C] give [A, B, C].
            tenants = tenants
                .Union(taggedTenants.Where(t1 => tenants.All(t => t.Id != t1.Id)))
                .ToArray();
            tenants = tenants.Where(t => !t.IsDisabled).ToArray();
        }

        return tenants;
    }

    /// <summary>
    /// Tenants not connected to the project are skipped, and each remaining tenant runs only on the
    /// requested environments it is connected to. For example, requested [E1, E2] with a tenant on
    /// [E2, E3] gives a run on [E2], and a tenant on [E3] alone gets no run.
    /// </summary>
    async Task<RunRunbookServerTask[]> RunRunbookForTenants(
        TCommand command,
        ProjectResource project,
        DeploymentEnvironmentId[] environmentIds,
        TenantResource[] tenants,
        RunbookResource runbook,
        CancellationToken cancellationToken)
    {
        var tasks = new List<RunRunbookServerTask>();

        foreach (var tenant in tenants.Where(t => t.ProjectEnvironments.ContainsKey(project.Id.ToProjectId())))
        {
            var tenantEnvironmentIds = environmentIds.Where(e => tenant.ProjectEnvironments[project.Id.ToProjectId()].Contains(e)).ToArray();

            if (tenantEnvironmentIds.Any())
            {
                tasks.AddRange(await RunRunbookAndReturnServerTasks(command, project, runbook, tenant, tenantEnvironmentIds, cancellationToken));
            }
        }

        // The tasks of all tenants are concatenated in tenant order.
        return tasks.ToArray();
    }

    /// <summary>
    /// Logs only when RunAt is set, using the time from RunAt minus the clock's current UTC time.
    /// </summary>
    void LogScheduledRunbookRun(CreateRunbookRunCommandV1Base<TCommand, TResponse>? command)
    {
        if (command is { RunAt: not null })
        {
            var now = clock.GetUtcTime();
            log.Information("Runbook will be scheduled to start in: {Duration:l}", (command.RunAt.Value - now).FriendlyDuration());
        }
    }
}
