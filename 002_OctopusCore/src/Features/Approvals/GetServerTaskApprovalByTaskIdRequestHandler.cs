/*
 * Reports the approval status of one server task, found by task id. The task must be an untenanted
 * deployment or runbook run that has both a project and an environment. The handler resolves an
 * approval policy for that project and environment, loads the policy's approving teams and users,
 * and finds the task's approval record along with every approval linked to it. It returns a
 * response holding null when the task does not qualify, when no policy resolves, or when no
 * approval record exists for the task.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Approvals.Mapping;
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.Core.Model.Approvals;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Runbooks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTaskApproval;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Approvals;

public class GetServerTaskApprovalByTaskIdRequestHandler : IHandleRequest<GetServerTaskApprovalByTaskIdRequest, GetServerTaskApprovalByTaskIdResponse>
{
    readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<Core.Model.Environments.StaticDeploymentEnvironment, string> environmentStore;
    readonly IReadOnlyDocumentStore<ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalStore;
    readonly IReadOnlyDocumentStore<Core.Model.Approvals.Approval, CalvaDor.MessageContracts.Features.Approvals.ApprovalId> approvalStore;
    readonly IReadOnlyDocumentStore<User, CalvaDor.MessageContracts.Features.Users.UserId> userStore;
    readonly IReadOnlyDocumentStore<Team, string> teamStore;
    readonly IApprovalPolicyResolver approvalPolicyResolver;

    public GetServerTaskApprovalByTaskIdRequestHandler(
        IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Core.Model.Environments.StaticDeploymentEnvironment, string> environmentStore,
        IReadOnlyDocumentStore<ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalStore,
        IReadOnlyDocumentStore<Core.Model.Approvals.Approval, CalvaDor.MessageContracts.Features.Approvals.ApprovalId> approvalStore,
        IReadOnlyDocumentStore<User, CalvaDor.MessageContracts.Features.Users.UserId> userStore,
        IReadOnlyDocumentStore<Team, string> teamStore,
        IApprovalPolicyResolver approvalPolicyResolver)
    {
        this.serverTaskStore = serverTaskStore;
        this.projectStore = projectStore;
        this.environmentStore = environmentStore;
        this.serverTaskApprovalStore = serverTaskApprovalStore;
        this.approvalStore = approvalStore;
        this.userStore = userStore;
        this.teamStore = teamStore;
        this.approvalPolicyResolver = approvalPolicyResolver;
    }

    public async Task<GetServerTaskApprovalByTaskIdResponse> Handle(GetServerTaskApprovalByTaskIdRequest request, CancellationToken cancellationToken)
    {
        // The request's id wraps the string key that the task store uses.
        var task = await serverTaskStore.GetAsync(request.Id.Value, cancellationToken);

        // All four conditions must hold to continue. A tenanted task, a task that is neither a
        // deployment nor a runbook run, or a task missing its project or environment ends here
        // with an empty response.
        if ((!task.IsDeployment() && !task.IsRunbookRun()) || task.TenantId != null || task.ProjectId == null || task.EnvironmentId == null)
            return new(null);

        var project = await projectStore.GetAsync(task.ProjectId.Value, cancellationToken);
        var environment = await environmentStore.GetAsync(task.EnvironmentId.Value, cancellationToken);

        // The policy depends on the project and environment pair. A null policy ends the request
        // before any team, user or approval lookup.
        var approvalPolicy = await approvalPolicyResolver.Resolve(project, environment, cancellationToken);

        if (approvalPolicy == null)
            return new(null);

        // Teams are looked up only within the request's space. Team ids are unwrapped to strings
        // because the team store is keyed by string, while user ids below are passed unchanged to
        // a store keyed by UserId.
        var teams = await teamStore.ForSpecificSpaceAndSystem(request.SpaceId).TryGetManyAsync(approvalPolicy.ApprovingTeamIds.Select(t => t.Value).ToList(), cancellationToken);
        var approvingTeamResources = teams.Select(t => new NamedReferenceItem(t.Id, t.Name, false));
        var users = await userStore.TryGetManyAsync(approvalPolicy.ApprovingUserIds.ToList(), cancellationToken);
        var approvingUserResources = users.Select(u => new NamedReferenceItem(u.Id.Value, u.DisplayName, false));

#pragma warning disable IDE0055
        // Only the first record whose task id matches is used, even if more than one matches.
        var serverTaskApproval = await serverTaskApprovalStore.Query()
            .Where(sta => sta.ServerTaskId.Value == task.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (serverTaskApproval == null)
            return new(null);

        // Every approval that points to the chosen record is mapped to a resource inside the query
        // and collected into an array.
        var approvals = await approvalStore.Query()
            .Where(a => a.ServerTaskApprovalId == serverTaskApproval.Id)
            .Select(a => a.ToApprovalResource())
            .ToArrayAsync(cancellationToken);
#pragma warning restore IDE0055

        // The minimum number of approvers comes from the resolved policy rather than the stored
        // record, and the record's state is sent as its enum name.
        return new(new(serverTaskApproval.Id,
            serverTaskApproval.SpaceId,
            serverTaskApproval.Change.State.ToString(),
            approvalPolicy.MinimumApproversRequired,
            approvals)
        {
            ApprovingUsers = new(approvingUserResources),
            ApprovingTeams = new(approvingTeamResources)
        });
    }
}
