/*
 * Before a server task is stored, resolves its arguments through the task registrations and checks
 * that every id they reference exists. That check runs in a transaction of its own. Any exception
 * raised while resolving or checking becomes a bad-request veto carrying that exception's message.
 */
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Web.Infrastructure.Api;
using Nevermore;

namespace CalvaDor.Web.Api.Rules
{
    public class TaskMustHaveValidArguments : PersistenceRule<ServerTask, Core.Resources.TaskResource>
    {
        public override string Description => "The arguments must be valid for the given task type";

        public ServerTaskRegistrations Registrations { get; set; }
        public IOctopusRelationalStore Store { get; set; }

        protected override void AfterMapBeforeStore(ServerTask task, Core.Resources.TaskResource resource, ISpecialRuleContext context)
        {
            try
            {
                // Only the arguments are needed; the controller half of the pair is discarded.
                var (_, arguments) = Registrations.GetControllerAndArgumentsForTask(task);
                AssertReferencedIdsAreValid(task, arguments, context);
            }
            catch (System.Exception ex)
            {
                context.VetoResponse = ErrorResponse.BadRequest(ex.Message);
            }
        }

        void AssertReferencedIdsAreValid(ServerTask task, object arguments, ISpecialRuleContext context)
        {
            var allReferencedIds = ReferencedDocumentsConvention.GetAllReferencedIds(arguments);
            // A separate transaction is opened on Store just for the existence check and disposed
            // when the block ends.
            using (var transaction = (IOctopusRelationalTransaction)Store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, nameof(TaskMustHaveValidArguments)))
            {
                var idErrors = IdExistenceChecker.GetMissingIdErrors(task, allReferencedIds, transaction);
                if (idErrors.Any())
                {
                    // All missing-id messages are reported together, separated by "; ".
                    var error = "One or more referenced resources do not exist: " + string.Join("; ", idErrors);
                    context.VetoResponse = ErrorResponse.BadRequest(error);
                }
            }
        }
    }
}
