/*
 * Serves the task details action for one task id. The optional verbose and tail query values are
 * read into nullable options, the task is loaded in a short read transaction, the details reader
 * builds the resource, and it is returned as JSON through the registration made for this
 * responder.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Nevermore;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskDetailsResponder : CustomActionWithIdResponder<TaskDetailsResponder>
    {
        /// <summary>
        /// This static registration ties TaskDetailsResource to this responder as its returned
        /// type, and ExecuteRegistered uses it to write the JSON response.
        /// </summary>
        static readonly OctopusJsonRegistration<TaskDetailsResource> taskRegistration =
            Responder<CustomActionResponseDescriptor<TaskDetailsResponder>>
                .RegisterReturnedResponse<TaskDetailsResource>();

        readonly IOctopusRelationalStore store;
        readonly ITaskDetailsReader detailsReader;

        public TaskDetailsResponder(IOctopusRelationalStore store, ITaskDetailsReader detailsReader)
        {
            this.store = store;
            this.detailsReader = detailsReader;
        }

        protected override Permission ActionLevelPermission => Permission.Unknown;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // Both values stay null when the query leaves them out, so the reader adds neither of
            // them to the Self link or the log options.
            bool? includeVerboseOutput = null;
            int? tail = null;
            if (Request.Query.verbose.HasValue)
                includeVerboseOutput = (bool)Request.Query.verbose;
            if (Request.Query.tail.HasValue)
                tail = (int)Request.Query.tail;

            var result = LoadDetails(id, includeVerboseOutput, tail);

            return taskRegistration.ReturnOctopusJson(this, result);
        }
        
        protected TaskDetailsResource LoadDetails(string id, bool? includeVerboseOutput, int? tail)
        {
            var task = LoadTask(id);
            return detailsReader.Read(task, ResourceMapper, new ActivityLogOptions
            {
                IncludeVerbose = includeVerboseOutput,
                MaxEntriesPerNode = tail
            });
        }

        ServerTask LoadTask(string id)
        {
            // The transaction covers only loading the task and is disposed before the reader runs,
            // so the log size and log reads happen outside it.
            using (var transaction =
                store.BeginTransaction(RetriableOperation.Read, "TaskDetailsResponder.LoadTask"))
            {
                return transaction.LoadRequired<ServerTask>(id);
            }
        }
    }
}
