/*
 * Gates recovery agent conversations by the server task they belong to. The map registers the
 * custom restriction. For view, update, create and delete, the restriction loads the parent
 * ServerTask by the conversation's ServerTaskId. It then asks whether the principal holds TaskView
 * against that task's project, environment and tenant. All four operations therefore follow the
 * same rule: a user who can view the parent task can act on its conversation. Each check issues
 * one load per call, so bulk checks cost one task lookup per conversation.
 */
using Octopus.Core.Features.RecoveryAgent;
using Octopus.Core.Features.RecoveryAgent.MessageContracts;
using Octopus.Core.Model.RecoveryAgent;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RecoveryAgentConversationRestrictionMap: SpaceDocumentRestrictionDefinition<RecoveryAgentConversation, RecoveryAgentConversationId>
    {
        public RecoveryAgentConversationRestrictionMap()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RecoveryAgentConversation, RecoveryAgentConversationId> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<RecoveryAgentConversationParentServerTaskRestriction>();
        }
    }
    
    /// <summary>
    /// The attribute lists TaskView and TaskEdit, but every override below passes TaskView to the
    /// shared check.
    /// </summary>
    [ApplicableSpacePermissions(Permission.TaskView, Permission.TaskEdit,
        PermissionScoping.Projects
        | PermissionScoping.Tenants
        | PermissionScoping.Environments)]
    public class RecoveryAgentConversationParentServerTaskRestriction : SpaceDocumentRestriction<RecoveryAgentConversation>
    {
        public override RestrictionResult CanView(RecoveryAgentConversation model, Model.Users.ISpacePartitionPrincipal principal, RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            // LoadRequired takes the task ID from ServerTaskId.Value, so a conversation must carry
            // a task ID before any check runs.
            var parentServerTask = queryExecutor.LoadRequired<ServerTask>(model.ServerTaskId.Value);
            return CheckPermissionForServerTask(principal, parentServerTask, Permission.TaskView);
        }

        public override RestrictionResult CanUpdate(RecoveryAgentConversation model, Model.Users.ISpacePartitionPrincipal principal, RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            var parentServerTask = queryExecutor.LoadRequired<ServerTask>(model.ServerTaskId.Value);
            return CheckPermissionForServerTask(principal, parentServerTask, Permission.TaskView);
        }

        public override RestrictionResult CanCreate(RecoveryAgentConversation model, Model.Users.ISpacePartitionPrincipal principal, RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            var parentServerTask = queryExecutor.LoadRequired<ServerTask>(model.ServerTaskId.Value);
            return CheckPermissionForServerTask(principal, parentServerTask, Permission.TaskView);
        }

        public override RestrictionResult CanDelete(RecoveryAgentConversation model, Model.Users.ISpacePartitionPrincipal principal, RelationalStorage.IOctopusQueryExecutor queryExecutor)
        {
            var parentServerTask = queryExecutor.LoadRequired<ServerTask>(model.ServerTaskId.Value);
            return CheckPermissionForServerTask(principal, parentServerTask, Permission.TaskView);
        }
        
        /// <summary>
        /// Builds the authorisation query one dimension at a time. Each null task field widens that
        /// dimension to "any". For example, a task with ProjectId P1, no EnvironmentId and TenantId
        /// T1 is checked with ForProject(P1), ForAnyEnvironment and ForTenant(T1).
        /// </summary>
        RestrictionResult CheckPermissionForServerTask(Model.Users.ISpacePartitionPrincipal principal, ServerTask serverTask, Permission permission)
        {
            var queryBuilder = principal.When.Using(permission);

            var projectAwareQueryBuilder = serverTask.ProjectId != null ?
                queryBuilder.ForProject(serverTask.ProjectId)
                : queryBuilder.ForAnyProject();

            var environmentAwareQueryBuilder = serverTask.EnvironmentId != null ?
                projectAwareQueryBuilder.ForEnvironment(serverTask.EnvironmentId)
                : projectAwareQueryBuilder.ForAnyEnvironment();
            
            var finalQueryBuilder = serverTask.TenantId != null ? 
                environmentAwareQueryBuilder.ForTenant(serverTask.TenantId)
                : environmentAwareQueryBuilder.ForAnyTenant();

            // The veto carries the help text from the authorisation result, so the user sees why
            // access was refused.
            var result = finalQueryBuilder.GetAuthorizationResult();
            if (!result.IsAuthorized)
                return RestrictionResult.Veto(permission, result.HelpText);
            
            return RestrictionResult.Allow();
        }
    }
}
