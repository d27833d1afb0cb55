/*
 * Validates and creates a new server task from a command, stores it, and returns it as a resource.
 * Handle first rejects some spaces, then allocates an id and builds the task with
 * CreateServerTaskFromCommand. It then checks the task's arguments against the registered
 * controller and the existing documents before writing the task to the store. Argument failures
 * surface as DomainException. The document store allocates the id before validation, and the task
 * is added only after validation passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Features.ServerTasks.Create.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using static CalvaDor.MessageContracts.PropertyValueResource;
using Octopus.Time;
using Serilog;
using ServerTask = Octopus.Core.Model.ServerTasks.ServerTask;

namespace Octopus.Core.Features.ServerTasks
{
    /// <summary>
    /// Collaborators are injected once, and the handler keeps no state between commands.
    /// </summary>
    class CreateServerTaskCommandHandler : IHandleCommand<CreateServerTaskCommand, CreateServerTaskResponse>
    {
        readonly ICreateTaskResourceFromServerTask createTaskResourceFromServerTask;
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IServerTaskRegistrations registrations;
        readonly ISpacesCache spacesCache;
        readonly IdExistenceChecker existenceChecker;
        readonly ILogger logger;
        readonly IClock clock;
        readonly IAutomationContext automationContext;

        public CreateServerTaskCommandHandler(IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            ICreateTaskResourceFromServerTask createTaskResourceFromServerTask,
            IServerTaskRegistrations registrations,
            ISpacesCache spacesCache,
            IdExistenceChecker existenceChecker,
            ILogger logger, IClock clock, IAutomationContext automationContext)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.createTaskResourceFromServerTask = createTaskResourceFromServerTask;
            this.registrations = registrations;
            this.spacesCache = spacesCache;
            this.existenceChecker = existenceChecker;
            this.logger = logger;
            this.clock = clock;
            this.automationContext = automationContext;
        }

        public async Task<CreateServerTaskResponse> Handle(CreateServerTaskCommand command, CancellationToken cancellationToken)
        {
            //some tasks are not valid for certain spaces, throw an error early if required
            if (command.SpaceId != null)
            {
                // SpaceId is nullable and is converted to a space id. When the cache returns null
                // for the space, neither private-space check applies and creation continues.
                var space = await spacesCache.GetSpace(command.SpaceId.Value.ToSpaceId(), cancellationToken);
                if (space != null && space.IsPrivate)
                    throw new DomainException("Operation not supported");

                if (command.Name.Equals("AdHocScript", StringComparison.OrdinalIgnoreCase) && space != null && space.IsPrivate)
                    throw new DomainException("Cannot run adhoc scripts within private spaces");
            }

            logger.Information("Creating {ServerTaskName} from {UserAgent}", command.Name, automationContext.RawUserAgent);

            // The id is allocated up front so that the built task carries it. If validation then
            // throws, Add is never called and no document is written.
            var taskId = await serverTaskDocumentStore.AllocateId(cancellationToken);
            var task = CreateServerTaskFromCommand(command, taskId.ToServerTaskId(), clock);
            // Validation runs before Add, so a task with bad arguments or missing referenced ids
            // never reaches the store.
            VerifyServerTaskHasValidArguments(task, cancellationToken);

            await serverTaskDocumentStore.Add(task, cancellationToken);

            // The resource is built from the in-memory task that was just added, not re-read from
            // the store.
            return new CreateServerTaskResponse(await createTaskResourceFromServerTask.Create(task, cancellationToken));
        }

        /// <summary>
        /// Any exception from resolving arguments or checking ids leaves as a DomainException.
        /// Domain exceptions are rethrown unchanged, and any other exception is rewrapped keeping
        /// only its message.
        /// </summary>
        void VerifyServerTaskHasValidArguments(ServerTask task, CancellationToken cancellationToken)
        {
            try
            {
                // Only Item2 of the returned tuple, the task's arguments object, is used here; it
                // feeds the referenced-id check.
                var controllerAndArguments = registrations.GetControllerAndArgumentsForTask(task);
                AssertReferencedIdsAreValid(task, controllerAndArguments.Item2, cancellationToken);
            }
            catch (DomainException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DomainException(ex.Message);
            }
        }

        void AssertReferencedIdsAreValid(ServerTask task, object arguments, CancellationToken cancellationToken)
        {
            // A task named exactly ArgoCDGatewayHealthCheck, compared case-sensitively, skips the
            // referenced-id check.
            if (task.Name == "ArgoCDGatewayHealthCheck") return;
            var referencedIds = ReferencedDocumentsConvention.GetAllReferencedIds(arguments);
            // Every missing-id error is kept and joined with "; " into one exception message.
            var missingIdErrors = existenceChecker.GetMissingIdErrors(task, referencedIds, false);

            if (missingIdErrors.Any())
                throw new DomainException($"One or more referenced resources do not exist: {string.Join("; ", missingIdErrors)}");
        }

        /// <summary>
        /// Being static and public, this builds a task from a command without needing a handler
        /// instance. A null source throws ArgumentNullException.
        /// </summary>
        public static ServerTask CreateServerTaskFromCommand(CreateServerTaskCommand source, ServerTaskId serverTaskId, IClock clock)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            // DateTimeOffset.MinValue means "no queue time given", so the clock's local time is
            // used instead.
            var queueTime = source.QueueTime == DateTimeOffset.MinValue ? clock.GetLocalTime() : source.QueueTime;

            var task = new ServerTask(
                source.SpaceId,
                serverTaskId,
                source.Name,
                source.Description,
                queueTime,
                Model.ServerTasks.TaskWeights.Normal);

            // A task with a blank concurrency tag whose name is not in the run-concurrently list
            // gets its own name as the tag. Tasks with the same name then share a tag.
            if (string.IsNullOrWhiteSpace(task.ConcurrencyTag) && !BuiltInTasks.TasksThatCanRunConcurrently().Contains(task.Name))
            {
                task.ConcurrencyTag = task.Name;
            }
            // The expiry is kept as a duration measured from the queue time used. For example,
            // QueueTime 10:00 and expiry 10:30 give 30 minutes. When QueueTime was MinValue, the
            // subtraction uses the substituted queue time.
            task.QueueTimeExpiry = source.QueueTimeExpiry.HasValue ? source.QueueTimeExpiry.Value - queueTime : ServerTask.DefaultExpireTime;

            if (source.Arguments != null)
            {
                // One serializer with the PropertyValue converter is used both for the arguments
                // and for the Properties dictionary below, so property values are read the same
                // way in each.
                var serializer = new JsonSerializer();
                serializer.Converters.Add(new PropertyValueJsonConverter());
                task.ChangeArguments(source.Arguments, serializer);
                // This property is special and the auto mapping won't work due to the server task queuing implementation reading the properties from outside the Arguments.
                // It uses some magic to extract the target information from the arguments without really knowing the structure of  those arguments.
                // This should be renamed but it gets complicated with data migration so just using a different name would break things.

                if (source.Arguments.TryGetValue("Properties", out var serializedProperties))
                {
                    // After ChangeArguments has copied every argument, Properties is taken out of
                    // Arguments so it lives only in task.Properties.
                    task.Arguments.Remove("Properties");
                    // The raw value is round-tripped through a JObject so that it can be converted
                    // to a typed dictionary with the same converter.
                    var props = JObject.FromObject(serializedProperties).ToObject<Dictionary<string, PropertyValueResource>>(serializer);
                    // WriteProperties receives the task's current Properties along with the parsed
                    // values, and its result replaces the whole collection.
                    task.Properties.ReplaceAll(PropertyValueMapping.WriteProperties(props, task.Properties).ToArray());
                }
            }

            return task;
        }
    }
}
