/*
 * Records the current user's decision on a server task approval from the octopus provider. Handle
 * loads the server task approval, then its server task, then that task's project and environment,
 * and checks each stage before the next lookup so later reads can rely on what the checks
 * guarantee. The policy resolver picks the approval policy for the project and environment. The
 * caller must be named in that policy directly or belong to a team it names, where team membership
 * comes from direct membership or a matching external security group. Only then is an id allocated
 * and the new Approval stored and returned as a resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Approvals.Mapping;
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.Approvals;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTaskApproval;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Approvals
{
    public class CreateApprovalCommandHandler : IHandleCommand<CreateApprovalCommand, ApprovalResource>
    {
        private readonly IDocumentStore<Model.Approvals.Approval, ApprovalId> approvalDocumentStore;
        private readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.ServerTaskApproval.ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> environmentDocumentStore;
        private readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
        private readonly IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore;
        private readonly IOctopusPrincipalInternal octopusPrincipal;

        private readonly IApprovalPolicyResolver approvalPolicyResolver;

        public CreateApprovalCommandHandler(IDocumentStore<Model.Approvals.Approval, ApprovalId> approvalDocumentStore,
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IReadOnlyDocumentStore<Model.ServerTaskApproval.ServerTaskApproval, ServerTaskApprovalId> serverTaskApprovalDocumentStore,
            IReadOnlyDocumentStore<User, UserId> userDocumentStore,
            IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> environmentDocumentStore,
            IOctopusPrincipalInternal octopusPrincipal,
            IApprovalPolicyResolver approvalPolicyResolver)
        {
            this.approvalDocumentStore = approvalDocumentStore;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.serverTaskApprovalDocumentStore = serverTaskApprovalDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.userDocumentStore = userDocumentStore;
            this.teamDocumentStore = teamDocumentStore;
            this.octopusPrincipal = octopusPrincipal;
            this.approvalPolicyResolver = approvalPolicyResolver;
        }
        public async Task<ApprovalResource> Handle(CreateApprovalCommand command, CancellationToken cancellationToken)
        {
            var status = command.Status.ToApprovalStatus();
            var serverTaskApproval = await serverTaskApprovalDocumentStore.GetAsync(command.ServerTaskApprovalId, cancellationToken);
            // Runs before the server task is read, so approvals from other providers, and those
            // not in an active PreApproval change, are rejected without further lookups.
            EnsureServerTaskApprovalIsValid(serverTaskApproval);
            var serverTask = await serverTaskDocumentStore.GetAsync(serverTaskApproval.ServerTaskId.Value, cancellationToken);
            // Once this passes, ProjectId and EnvironmentId are known to be non-null, so the
            // .Value reads on the next two lines only ever see assigned ids.
            EnsureServerTaskIsValid(serverTask);
            var project = await projectDocumentStore.GetAsync(serverTask.ProjectId.Value, cancellationToken);
            var environment = await environmentDocumentStore.GetAsync(serverTask.EnvironmentId.Value, cancellationToken);
            var bestPolicyMatch = await approvalPolicyResolver.Resolve(project, environment, cancellationToken);
            // Without a matching policy nobody can be authorized, so the command fails here,
            // before any team memberships are read.
            if (bestPolicyMatch == null)
            {
                throw new DomainException("This deployment does not have an approval policy configured");
            }

            var myTeams = await GetTeamMemberships(command.SpaceId, cancellationToken);
            // Team read-model ids are converted so they can be compared with the policy's
            // ApprovingTeamIds.
            var teamIds = myTeams.Select(t => t.Id.ToTeamId());

            // Either route is enough. For example, a user not in ApprovingUserIds but in one team
            // listed in ApprovingTeamIds passes, while a user matching neither list is rejected.
            if (!bestPolicyMatch.ApprovingUserIds.Contains(octopusPrincipal.Id.ToUserId()) && !bestPolicyMatch.ApprovingTeamIds.Overlaps(teamIds))
            {
                throw new DomainException("You are unauthorized to approve this deployment");
            }

            // The id is allocated only after every check has passed, so rejected commands never
            // take one.
            var approvalId = await approvalDocumentStore.AllocateId(cancellationToken);
            // The approver is always the current principal, never a value from the command, and
            // the server task's description is copied onto the approval.
            var approval = new Model.Approvals.Approval(approvalId, octopusPrincipal.Id.ToUserId(), command.SpaceId, serverTaskApproval.Id, serverTask.Description, status, command.Notes);
            await approvalDocumentStore.Add(approval, cancellationToken);
            return approval.ToApprovalResource();
        }

        /// <summary>
        /// Throws NotSupportedException when the provider is not octopus, when the business process
        /// is Completed, when the change is inactive, or when its state is anything but
        /// PreApproval. Otherwise it returns normally.
        /// </summary>
        public void EnsureServerTaskApprovalIsValid(Model.ServerTaskApproval.ServerTaskApproval serverTaskApproval)
        {
            if (serverTaskApproval.ApprovalProviderId != "octopus".ToApprovalProviderId())
            {
                throw new NotSupportedException("Approvals can only be created for octopus approval types");
            }

            // Can only create approvals whilst the change is in progress and active.
            if (serverTaskApproval.BusinessProcessState == BusinessProcessState.Completed || !serverTaskApproval.Change.Active || serverTaskApproval.Change.State != ChangeRequestApprovalState.PreApproval)
            {
                throw new NotSupportedException("Approvals cannot be created for completed server task approvals");
            }
        }

        /// <summary>
        /// Checks run in this order: the task is a deployment or runbook run, it is untenanted, its
        /// state is in the Queued set, and it has project and environment ids. The first failure
        /// throws, with NotSupportedException for unsupported kinds or tenanted tasks and
        /// DomainException for state or missing ids.
        /// </summary>
        public void EnsureServerTaskIsValid(ServerTask serverTask)
        {
            if (!serverTask.IsDeployment() && !serverTask.IsRunbookRun())
            {
                throw new NotSupportedException("Only deployments and runbook runs are supported");
            }

            if (serverTask.TenantId != null)
            {
                throw new NotSupportedException("Tenanted deployments are not supported");
            }

            if (!ServerTaskStates.Queued.Contains(serverTask.State))
            {
                throw new DomainException("Invalid server task state");
            }

            if (serverTask.ProjectId == null)
            {
                throw new DomainException("No project has been assigned to this server task");
            }

            if (serverTask.EnvironmentId == null)
            {
                throw new DomainException("No environment has been assigned to this server task");
            }

        }

        /// <summary>
        /// Collects the current user's teams within the space-and-system scope of spaceId. These
        /// are teams listing the user as a member, plus teams whose external group ids overlap the
        /// user's security groups.
        /// </summary>
        async Task<List<TeamReadModel>> GetTeamMemberships(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var user = await userDocumentStore.GetAsync(octopusPrincipal.Id.ToUserId(), cancellationToken);
            var teams = await teamDocumentStore.ForSpecificSpaceAndSystem(spaceId).Query().ToListAsync(cancellationToken);

            var userExternalGroups = new HashSet<string>(user.GetSecurityGroups());

            // For example, if the user's groups are {A, B} and a team lists group B, that team
            // matches even though the user is not among its members.
            var teamsWhereMatchingExternalGroup = teams.Where(t => userExternalGroups.Overlaps(t.TeamExternalSecurityGroups.Select(z => z.GroupId)));
            // Union compares teams with the type's default equality, so DistinctBy on Id makes
            // sure each team id appears only once in the result.
            var myTeams = teams
                .Where(t => t.TeamMembers.Any(tm => tm.UserId == user.Id))
                .Union(teamsWhereMatchingExternalGroup)
                .DistinctBy(t => t.Id)
                .ToList();
            return myTeams;
        }
    }
}
