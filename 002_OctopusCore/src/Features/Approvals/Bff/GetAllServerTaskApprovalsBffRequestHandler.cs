/*
 * Builds a page of server task approvals with the details needed for display. Handle asks the
 * mediator for the raw page. It then loads the tasks, projects, environments, approval policies,
 * teams, users and recorded approvals that the page refers to, in batched queries, and holds each
 * set in an in-memory dictionary keyed by id. A loop then resolves the approval policy for each
 * task's project and environment and joins everything into one response item per approval, marking
 * non-Octopus providers as external. The result keeps the inner page's order, page size and total
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Approvals.Bff.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.Core.Features.Approvals.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.ApprovalPolicy;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTaskApproval;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Approvals.Bff;

public class GetAllServerTaskApprovalsBffRequestHandler : IHandleRequest<GetAllServerTaskApprovalsBffRequest, GetAllServerTaskApprovalsBffResponse>
{
    /// <summary>
    /// Every store is only queried in this handler; nothing is written back.
    /// </summary>
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IMediator mediator;
    readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore;
    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore;
    readonly IReadOnlyDocumentStore<Model.Approvals.Approval, ApprovalId> approvalDocumentStore;
    readonly IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore;
    readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;
    readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
    readonly IApprovalPolicyResolver approvalPolicyResolver;

    public GetAllServerTaskApprovalsBffRequestHandler(
        IMediator mediator,
        IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore,
        IReadOnlyDocumentStore<Model.Approvals.Approval, ApprovalId> approvalDocumentStore,
        IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore,
        IReadOnlyDocumentStore<Team, string> teamDocumentStore,
        IReadOnlyDocumentStore<User, UserId> userDocumentStore,
        IApprovalPolicyResolver approvalPolicyResolver
    )
    {
        this.projectDocumentStore = projectDocumentStore;
        this.mediator = mediator;
        this.serverTaskStore = serverTaskStore;
        this.environmentDocumentStore = environmentDocumentStore;
        this.approvalDocumentStore = approvalDocumentStore;
        this.approvalPolicyDocumentStore = approvalPolicyDocumentStore;
        this.teamDocumentStore = teamDocumentStore;
        this.userDocumentStore = userDocumentStore;
        this.approvalPolicyResolver = approvalPolicyResolver;
    }

    /// <summary>
    /// The lookups run in a fixed order because later queries filter on ids taken from earlier
    /// results: approval items give task ids, tasks give project and environment ids, and policies
    /// give team and user ids.
    /// </summary>
    public async Task<GetAllServerTaskApprovalsBffResponse> Handle(GetAllServerTaskApprovalsBffRequest request, CancellationToken cancellationToken)
    {
        // Step 1 - Get all the server task approvals
        var (skip, take) = request.GetPaginationValues();
        var serverTaskApprovalsRequest = new GetAllServerTaskApprovalsRequest(request.SpaceId)
        {
            Skip = skip,
            Take = take,
            State = request.State,
            ProviderId = request.ProviderId
        };

        // State and provider filtering happen only in this inner request; the rest of Handle
        // filters nothing further, so each returned item becomes exactly one response item or the
        // call throws.
        var serverTaskApprovals = await mediator.Request<GetAllServerTaskApprovalsRequest, PaginatedCollection<ServerTaskApprovalResource>>(serverTaskApprovalsRequest, cancellationToken);

        // Step 2 - Get their respective server tasks
        var requiredTaskIds = serverTaskApprovals.Items.Select(x => x.ServerTaskId.Value).ToHashSet();

        // Only the five task columns used later are selected, so full task documents are not
        // loaded.
        var serverTasks = await serverTaskStore.Query()
            .Where(t => requiredTaskIds.Contains(t.Id))
            .Select(t => new
            {
                t.Id,
                t.State,
                t.Description,
                t.ProjectId,
                t.EnvironmentId
            })
            .ToListAsync(cancellationToken);

        // Keyed by task id so the loop can find each approval's task without another query.
        var serverTasksById = serverTasks.ToDictionary(x => x.Id);

        // Step 2 - Get the respective projects
        var projectIds = serverTasks.Select(x => x.ProjectId.Value).ToHashSet();

        // The hash set above removes repeated ids when several tasks share a project, so each
        // project is fetched once.
        var projectsById = await projectDocumentStore.Query()
            .Where(p => projectIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p, cancellationToken);

        // Step 3 - Get the respective environments
        var environmentIds = serverTasks.Select(x => x.EnvironmentId.Value).ToHashSet();

        var environmentsById = await environmentDocumentStore.Query()
            .Where(e => environmentIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e, cancellationToken);

        // Step 4 - Get the respective approval policies
        var approvalPolicies = await approvalPolicyDocumentStore
            .Query()
            .Select(ap => ap)
            .ToListAsync(cancellationToken);

        // Team and user ids come from every stored policy rather than only the resolved ones,
        // because the matching policy is known only per item inside the loop; gathering them up
        // front lets one query each serve the whole page.
        var requiredTeamIds = approvalPolicies.SelectMany(ap => ap.ApprovingTeamIds.Select(t => t.Value)).ToList();
        var requiredUserIds = approvalPolicies.SelectMany(ap => ap.ApprovingUserIds).ToList();

        // Step 5 - Get all the needed teams
        var teamsLookup = await teamDocumentStore
            .ForSpecificSpaceAndSystem(request.SpaceId)
            .Query()
            .Where(t => requiredTeamIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, cancellationToken);

        // Step 6 - Get all the needed users
        var usersLookup = await userDocumentStore
            .Query()
            .Where(u => requiredUserIds.Contains(u.Id))
            .ToDictionaryAsync(t => t.Id, t => t.DisplayName, cancellationToken);

        // Step 7 - Get the approvals for each server task approval
        var serverTaskApprovalIds = serverTaskApprovals.Items.Select(sta => sta.Id).ToHashSet();

        // Recorded approvals for all items on the page are loaded in one query, then grouped by
        // ServerTaskApprovalId so each item can read its own array.
        var allApprovalsForApprovalId = await approvalDocumentStore.Query()
            .Where(a => serverTaskApprovalIds.Contains(a.ServerTaskApprovalId))
            .ToListAsync(cancellationToken);

        var approvalsForApproversById = allApprovalsForApprovalId
            .GroupBy(a => a.ServerTaskApprovalId)
            .ToDictionary(g => g.Key, g => g.ToArray());

        // Get ApprovalPolicy from projectId, environmentId
        var response = new List<GetAllServerTaskApprovalBffResponse>();
        foreach (var serverTaskApproval in serverTaskApprovals.Items)
        {
            // These indexers throw KeyNotFoundException if a task, environment or project
            // referenced by an item was not loaded, which ends the whole request instead of
            // skipping that item.
            var serverTask = serverTasksById[serverTaskApproval.ServerTaskId.Value];
            var environment = environmentsById[serverTask.EnvironmentId.Value];
            var project = projectsById[serverTask.ProjectId.Value];

            // Resolve is awaited once per item in sequence, so its total cost grows with the page
            // size.
            var relevantApprovalPolicy = await approvalPolicyResolver.Resolve(project, environment, cancellationToken);

            // Team and user names come from lookups filled from every approval policy; an id on
            // the resolved policy with no stored team or user is left out, as
            // GetServerTaskApprovalByTaskIdRequestHandler does. A null policy yields empty arrays
            // rather than null.
            var approvingTeams = relevantApprovalPolicy?.ApprovingTeamIds
                .Where(t => teamsLookup.ContainsKey(t.Value))
                .Select(t => new NamedReferenceItem(t.Value, teamsLookup[t.Value], false))
                .ToArray() ?? [];
            var approvingUsers = relevantApprovalPolicy?.ApprovingUserIds
                .Where(u => usersLookup.ContainsKey(u))
                .Select(u => new NamedReferenceItem(u.Value, usersLookup[u], false))
                .ToArray() ?? [];

            // Items with no recorded approvals get an empty array rather than null.
            var approvals = approvalsForApproversById.TryGetValue(serverTaskApproval.Id, out var approvals2)
                ? approvals2.Select(a => a.ToApprovalResource()).ToArray()
                : [];

            // An unrecognised provider id throws here and fails the whole page.
            var provider = GetApprovalProvider(serverTaskApproval);

            // As an example of the mapping below, a Change.State of "Pending" becomes "pending",
            // and a null Change.Number becomes the text "unknown".
            var responseItem = new GetAllServerTaskApprovalBffResponse(
                serverTaskApproval.Id,
                provider,
                request.SpaceId,
                new NamedReferenceItem(environment.Id, environment.Name, false),
                new NamedReferenceItem(project.Id, project.Name, false),
                new NamedReferenceItem(serverTask.Id, serverTask.Description, false),
                approvals,
                serverTask.State.ToString(),
                serverTaskApproval.Change.State.ToLowerInvariant(),
                approvingTeams,
                approvingUsers
            )
            {
                MinimumApproversRequired = relevantApprovalPolicy?.MinimumApproversRequired,
                Number = serverTaskApproval.Change.Number?.ToString() ?? "unknown"
            };

            // For example, a "jsm" item gets IsExternal set and ExternalLink taken from
            // Change.Self, which stays null when Self is null. An "octopus" item keeps the default
            // values.
            if (IsExternalProvider(serverTaskApproval.ApprovalProviderId))
            {
                responseItem.IsExternal = true;
                responseItem.ExternalLink = serverTaskApproval.Change.Self?.ToString();
            }

            response.Add(responseItem);
        }

        // Paging metadata comes from the inner result's ItemsPerPage and TotalResults, so it
        // describes the underlying query. Because every item is added or the request throws, the
        // list length matches the inner page.
        return new GetAllServerTaskApprovalsBffResponse(response.ToPaginatedCollection(serverTaskApprovals.ItemsPerPage, serverTaskApprovals.TotalResults));
    }

    /// <summary>
    /// Maps the three known provider ids to display names, for example "servicenow" to "ServiceNow"
    /// with the id kept as is; any other id throws DomainException.
    /// </summary>
    private NamedReferenceItem GetApprovalProvider(ServerTaskApprovalResource sta) =>
        sta.ApprovalProviderId.Value switch
        {
            "octopus" => new NamedReferenceItem(sta.ApprovalProviderId.Value, "Octopus", false),
            "servicenow" => new NamedReferenceItem(sta.ApprovalProviderId.Value, "ServiceNow", false),
            "jsm" => new NamedReferenceItem(sta.ApprovalProviderId.Value, "JSM", false),
            _ => throw new DomainException($"Unknown server task approval provider: {sta.ApprovalProviderId.Value}")
        };

    /// <summary>
    /// Any id other than "octopus" counts as external. Handle calls GetApprovalProvider first, so
    /// an unrecognised id has already thrown before it reaches this check.
    /// </summary>
    bool IsExternalProvider(ApprovalProviderId approvalProviderId)
        => approvalProviderId.Value != "octopus";
}
