/*
 * Models one server task as an aggregate whose lifecycle methods move State from New through
 * Queued and Executing, optionally Cancelling, to a terminal state. Each transition sets
 * timestamps and BusinessProcessState and raises a matching domain event. The public constructor
 * builds a fresh New task, and CreateHistorical builds one that is already finished. The static
 * health-check factories build New tasks named "Health" with serialized arguments. Many properties
 * are not stored on their own but read and write a nested JsonColumn record. The usual call order
 * is construct, Queue, StartExecuting, then Complete, Fail, Timeout or Cancel. MarkAs then lets a
 * finished task switch between Success, Failed and Canceled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Model.Variables;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.ServerTasks
{
    [CanBeInSystemPartition]
    [DisplayName("Task")]
    [Table("ServerTask")]
    public class ServerTask : Aggregate, IDocument, IContributeVariables, IHaveActivityLogs, ICanChangeSpace, IMayHaveSpace
    {
        /// <summary>
        /// A queue expiry of TimeSpan.MaxValue means the task does not expire while queued.
        /// QueueTimeExpiryDateTimeOffset clamps the sum so adding this to QueueTime cannot
        /// overflow.
        /// </summary>
        public static readonly TimeSpan DefaultExpireTime = TimeSpan.MaxValue;
        public static readonly TimeSpan DefaultScheduledExpireTime = TimeSpan.FromMinutes(30);
        /// <summary>
        /// MarkAs accepts only these states, both as the current state and as the target. TimedOut
        /// is not among them, so a timed-out task cannot be re-marked.
        /// </summary>
        public static readonly IReadOnlyCollection<ServerTaskState> StatesThatCanBeChanged = new[]
        {
            ServerTaskState.Canceled,
            ServerTaskState.Failed,
            ServerTaskState.Success
        };

        /// <summary>
        /// Backing record for every [NotMapped] property below. Each setter replaces it with a
        /// shallow copy made by `with`, so Properties and the Arguments JObject stay shared between
        /// the old and new record.
        /// </summary>
        [JsonIgnore]
        JsonColumn Json { get; set; } = new JsonColumn();

        /// <summary>
        /// Chains to the private constructor with DefaultExpireTime and no server node, then fills
        /// the defaults. The created event is raised last, so it carries a fully initialised task.
        /// </summary>
        public ServerTask(SpaceId spaceId,
            ServerTaskId id,
            string name,
            string description,
            DateTimeOffset queueTime,
            ServerTaskWeight weight,
            ServerTaskId? parentServerTaskId = null,
            ExternalServerTaskId? externalId = null,
            string? batchId = null,
            CorrelationId? correlationId = null)
            : this(spaceId, id.Value, name, description, queueTime, DefaultExpireTime, null)
        {
            ErrorMessage = string.Empty;
            State = ServerTaskState.New;
            Arguments = new JObject();
            // When CorrelationId is null, GetCorrelationId appends this token to Id.
            LogDifferentiationToken = RandomStringGenerator.Generate(10);
            QueueTimeExpiry = DefaultExpireTime;
            Weight = weight;
            ParentServerTaskId = parentServerTaskId;
            ExternalId = externalId;
            BatchId = batchId;
            CorrelationId = correlationId;

            this.DomainEvents.Raise(new ServerTaskCreatedDomainEvent(this, SpaceId));
        }

        /// <summary>
        /// Shared by every construction path. It sets only the stored columns, raises no event and
        /// leaves State at its enum default until a caller assigns it.
        /// </summary>
        ServerTask(SpaceId spaceId, string id, string name, string description, DateTimeOffset queueTime, TimeSpan queueTimeExpiry, string? serverNodeId)
        {
            Id = id;
            SpaceId = spaceId;
            Name = name;
            Description = description;
            QueueTime = queueTime;
            QueueTimeExpiry = queueTimeExpiry;
            ServerNodeId = serverNodeId;
        }

        /// <summary>
        /// Json.NET uses this constructor to rehydrate stored tasks. It starts the queue expiry at
        /// DefaultExpireTime and raises no created event, unlike the public constructor.
        /// </summary>
        [JsonConstructor]
        protected ServerTask(SpaceId spaceId, string id, string name, string description, DateTimeOffset queueTime, string? serverNodeId)
            : this(spaceId, id, name, description, queueTime, DefaultExpireTime, serverNodeId)
        {
        }

        /// <summary>
        /// Rejects any non-completed state. It uses a zero queue expiry, sets StartTime to
        /// queueTime and raises no event. CompletedTime stays null, so GetDuration for such a task
        /// runs from queueTime to the supplied now.
        /// </summary>
        public static ServerTask CreateHistorical(ServerTaskState state, SpaceId spaceId, ServerTaskId id, string name, string description, DateTimeOffset queueTime, bool hasWarningsOrErrors)
        {
            if (!state.IsCompleted()) throw new InvalidOperationException($"A historical ServerTask can not be created in a non-completed state. Received state: {state}");

            return new ServerTask(spaceId, id.Value, name, description, queueTime, TimeSpan.Zero, null)
            {
                State = state,
                StartTime = queueTime,
                LogDifferentiationToken = RandomStringGenerator.Generate(10),
                BusinessProcessState = BusinessProcessState.Completed,
                ErrorMessage = string.Empty,
                Arguments = new JObject(),
                Weight = TaskWeights.Normal,
                HasWarningsOrErrors = hasWarningsOrErrors
            };
        }

        public string Id { get; private set; }
        public string Name { get; set; }

        [JsonIgnore]
        public CorrelationId? CorrelationId { get; init; }

        /// <summary>
        /// The getter returns the JObject held inside Json. Editing that object in place changes
        /// the task's arguments without going through this setter.
        /// </summary>
        [NotMapped] // Uses JSON serializer not ef core serializer.
        public JObject Arguments
        {
            get { return Json.Arguments; }
            set { Json = Json with { Arguments = value}; }
        }

        public string Description { get; set; }
        public DateTimeOffset QueueTime { get; private set; }

        [NotMapped] // Uses JSON serializer not ef core serializer.
        public TimeSpan QueueTimeExpiry { get => Json.QueueTimeExpiry; set => Json = Json with { QueueTimeExpiry = value }; }

        [NotMapped] // Uses JSON serializer not ef core serializer.
        public TimeSpan ExecutionTimeExpiry { get => Json.ExecutionTimeExpiry; set => Json = Json with { ExecutionTimeExpiry = value }; }

        public ExecutionPipeline? ExecutionPipeline { get; private set; }
        public ResilientStatus? ResilientStatus { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? CompletedTime { get; set; }
        public string? ErrorMessage { get; set; }

        public string? ConcurrencyTag { get; set; }

        public ServerTaskState State { get; private set; }

        /// <summary>
        /// Delegates to the IsCompleted extension on ServerTaskState, the same check
        /// CreateHistorical uses.
        /// </summary>
        public bool IsCompleted => State.IsCompleted();
        public BusinessProcessState BusinessProcessState { get; private set; }
        public bool IsPaused { get; private set; }
        public bool HasWarningsOrErrors { get; set; }

        [NotMapped] // Uses JSON serializer - not ef core serialize.
        public string? ServerVersion { get => Json.ServerVersion; set => Json = Json with {ServerVersion = value}; }

        public string? ServerNodeId { get; set; }

        [NotMapped] // Uses JSON serializer not ef core serializer.
        public string? LogDifferentiationToken
        {
            get => Json.LogDifferentiationToken;
            set => Json = Json with { LogDifferentiationToken = value };
        }

        [NotMapped] // Uses JSON serializer not ef core serializer.
        public string? AdditionalDescription { get => Json.AdditionalDescription; set => Json = Json with { AdditionalDescription = value }; }

        public int DurationSeconds { get; set; }

        [NotMapped] // Uses JSON serializer not ef core serializer.
        public int EstimatedDurationSeconds { get => Json.EstimatedDurationSeconds;  set => Json = Json with { EstimatedDurationSeconds = value }; }

        [NotMapped] // Uses JSON serializer not ef core serializer.
        public int EstimatedRemainingQueueDurationSeconds { get => Json.EstimatedRemainingQueueDurationSeconds; set => Json = Json with { EstimatedRemainingQueueDurationSeconds = value }; }

        [NotMapped] // Uses JSON serializer not ef core serializer.
        public int ChildTaskCount { get => Json.ChildTaskCount; set => Json = Json with { ChildTaskCount = value }; }

        public SpaceId SpaceId { get; private set; }

        public ServerTaskWeight Weight { get; private set; }

        /// <summary>
        /// An alias for LastModified. Assigning null stores default(DateTimeOffset) through
        /// GetValueOrDefault.
        /// </summary>
        [Obsolete("Please use LastModified instead")]
        [NotMapped]
        public DateTimeOffset? LastUpdatedTime { get => LastModified; set => LastModified = value.GetValueOrDefault(); }

        /// <summary>
        /// The sum is computed only when it fits. For example, a queue time of 10:00 with a
        /// 30-minute expiry gives 10:30. With the default TimeSpan.MaxValue expiry the comparison
        /// fails and DateTimeOffset.MaxValue is returned instead of overflowing.
        /// </summary>
        public DateTimeOffset QueueTimeExpiryDateTimeOffset => QueueTimeExpiry < DateTimeOffset.MaxValue - QueueTime
            ? QueueTime + QueueTimeExpiry
            : DateTimeOffset.MaxValue;

        [AuditRelated]
        public ProjectId? ProjectId { get; set; }

        [AuditRelated]
        public DeploymentEnvironmentId? EnvironmentId { get; set; }

        [AuditRelated]
        public TenantId? TenantId { get; set; }

        [AuditRelated]
        public string? RunbookId { get; set; }

        /// <summary>
        /// This is a descriptor for the item being processed. When the ServerTask is a Deploy ServerTask, for instance, this will the identifier the release version,
        /// with a small additional unique string. This is useful when showing a list of deploy task in a dropdown, so that they can be distinguished from each other.
        /// </summary>
        [JsonIgnore]
        public string DescriptionUnique => Description + " #" + Id.Split('-').Last();

        /// <summary>
        /// The comparison is case-sensitive and exact, so only the names "Deploy" and "RunbookRun"
        /// are blocked. Health tasks and every other name can be rerun.
        /// </summary>
        public bool CanRerun => Name != "Deploy" && Name != "RunbookRun";

        public ServerTaskId? ParentServerTaskId { get; private set; }
        public ExternalServerTaskId? ExternalId { get; private set; }
        public string? BatchId { get; private set; }

        /// <summary>
        /// Activity logs are linked by exactly one id, the value GetCorrelationId returns.
        /// </summary>
        [JsonIgnore]
        IEnumerable<CorrelationId> IHaveActivityLogs.CorrelationIds { get
        {
            yield return GetCorrelationId();
        } }

        /// <summary>
        /// There is no setter, so ObjectCreationHandling.Reuse makes Json.NET fill the existing
        /// dictionary inside Json rather than try to assign a new one.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public PropertiesDictionary Properties => Json.Properties;

        /// <summary>
        /// Recomputed from State on every read. The empty setter lets a serializer or mapper assign
        /// the value without any effect.
        /// </summary>
        public int StateOrder { get { return GetStateOrder(); } private set { } } // We can't delete it for backwards compatibility

        /// <summary>
        /// Each read builds a new array, so callers can change the result without affecting later
        /// reads.
        /// </summary>
        public static ServerTaskState[] RunningStates
        {
            get
            {
                return new[]
                {
                    ServerTaskState.Executing,
                    ServerTaskState.Queued
                };
            }
        }

        public static ServerTaskState[] CancellingStates
        {
            get
            {
                return new[]
                {
                    ServerTaskState.Cancelling
                };
            }
        }

        /// <summary>
        /// Gives a sort key that puts active work first. Executing and Cancelling map to 10, New
        /// and Queued to 20, and the four terminal states to 30. Any other value maps to 90.
        /// </summary>
        private int GetStateOrder()
        {
            switch (State)
            {
                case ServerTaskState.Executing:
                    return 10;
                case ServerTaskState.Cancelling:
                    return 10;
                case ServerTaskState.New:
                    return 20;
                case ServerTaskState.Queued:
                    return 20;
                case ServerTaskState.Failed:
                    return 30;
                case ServerTaskState.Canceled:
                    return 30;
                case ServerTaskState.TimedOut:
                    return 30;
                case ServerTaskState.Success:
                    return 30;
                default:
                    return 90;
            }
        }

        /// <summary>
        /// Only overwrites the space. No event is raised and no other field changes.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// An explicit CorrelationId wins. Otherwise, Id "ServerTasks-1" with token "abc" gives
        /// "ServerTasks-1_abc", and a null or empty token leaves just the Id. The method is
        /// virtual, and the activity-log id uses it.
        /// </summary>
        public virtual CorrelationId GetCorrelationId()
        {
            return CorrelationId ?? (Id + (String.IsNullOrEmpty(LogDifferentiationToken) ? "" : "_" + LogDifferentiationToken)).ToCorrelationId();
        }

        /// <summary>
        /// Replaces the whole argument object, so keys that are not in the new object are lost.
        /// GetArguments needs a compatible serializer to read it back; the health factories pass
        /// ServerTaskArgumentsJsonSerializer.
        /// </summary>
        public void ChangeArguments<T>(T arguments, JsonSerializer serializer)
        {
            Arguments = JObject.FromObject(arguments, serializer);
        }

        public T? GetArguments<T>(JsonSerializer serializer)
        {
            return Arguments.ToObject<T>(serializer);
        }

        /// <summary>
        /// A task canceled before it ever started has zero duration. Otherwise the end is
        /// CompletedTime or now, and the start is StartTime or QueueTime. For example, queued at
        /// 10:00, started at 10:05 and still running at 10:20 gives 15 minutes.
        /// </summary>
        public TimeSpan GetDuration(DateTimeOffset now)
        {
            if (State == ServerTaskState.Canceled && !StartTime.HasValue)
                return TimeSpan.Zero;

            return (CompletedTime ?? now).Subtract(StartTime ?? QueueTime);
        }

        /// <summary>
        /// The time from queue to start. A task that has not started yet keeps waiting until the
        /// supplied now, so queued at 10:00 and asked at 10:07 gives 7 minutes.
        /// </summary>
        public TimeSpan GetWaitTime(DateTimeOffset now)
        {
            if (!StartTime.HasValue)
                return now.Subtract(QueueTime);

            return StartTime.Value.Subtract(QueueTime);
        }

        /// <summary>
        /// Times are formatted with "F", a full date and time in the server's local zone and
        /// culture. Each top-level argument key becomes its own variable, null values become an
        /// empty string, and nested objects or arrays are written as their JSON text.
        /// </summary>
        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.ServerTask.Id, Id);
            variables.Add(SpecialVariables.ServerTask.Name, Name);
            variables.Add(SpecialVariables.ServerTask.QueueTime, QueueTime.ToLocalTime().ToString("F"));
            variables.Add(SpecialVariables.ServerTask.QueueTimeExpiry, QueueTimeExpiryDateTimeOffset.ToLocalTime().ToString("F"));

            foreach (var argument in Arguments)
            {
                variables.Add(SpecialVariables.ServerTask.Argument(argument.Key), (argument.Value ?? "").ToString());
            }
        }

        /// <summary>
        /// This overload clears the environment, tenant and runbook scopes by passing null for
        /// each.
        /// </summary>
        public void ChangeScopeProperties(ProjectId projectId)
        {
            ChangeScopeProperties(projectId, null, null, null);
        }

        /// <summary>
        /// All four scope ids are overwritten together, so any null argument clears the stored
        /// value.
        /// </summary>
        public void ChangeScopeProperties(ProjectId projectId, DeploymentEnvironmentId? environmentId, TenantId? tenantId, string? runbookId)
        {
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
            RunbookId = runbookId;
        }

        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context)
        {
            //Prior to Server 3 we used to store the token when the object was serialized to the database. Ever since Server 3 this field has not been stored in the database.
            //We do explicitly clear this here as a defence against the possibility that the field may somehow be set when it should not be. One way the field could
            //be set is buggy code by the server or a third party client
            LogDifferentiationToken = null;
        }

        public override string ToString() {
            return $"{Id} - ({Name}): {Description}";
        }

        /// <summary>
        /// Only a New task may be queued. Requeue skips this guard and can move a task to Queued
        /// from any state.
        /// </summary>
        public void Queue()
        {
            if (State != ServerTaskState.New) throw new DomainException("A task must be in the New state before it can be queued.");

            State = ServerTaskState.Queued;
            this.DomainEvents.Raise(new ServerTaskQueuedDomainEvent(this));
        }

        /// <summary>
        /// Allowed in every state except Canceled and Cancelling, which return false with no
        /// change. It keeps the current QueueTime and sets IsPaused, which StartExecuting later
        /// reads to raise a resumed event instead of a started one.
        /// </summary>
        public bool TryPauseAndRequeue()
        {
            if (State != ServerTaskState.Canceled && State != ServerTaskState.Cancelling)
            {
                IsPaused = true;
                Requeue(QueueTime);
                return true;
            }

            return false;
        }

        /// <summary>
        /// There is no state check; the new queue time and the Queued state are applied whatever
        /// the task was doing.
        /// </summary>
        public void Requeue(DateTimeOffset queueTime)
        {
            QueueTime = queueTime;
            State = ServerTaskState.Queued;
            this.DomainEvents.Raise(new ServerTaskRequeuedDomainEvent(this));
        }

        /// <summary>
        /// Adds the priority weight to the current weight. ChangePriority enforces the queued-state
        /// rule.
        /// </summary>
        public void IncreasePriority(IClock clock)
        {
            ChangePriority(new ServerTaskWeight(Weight.Value + TaskWeights.PriorityTask.Value));
        }

        /// <summary>
        /// Throws unless State is in ServerTaskStates.Queued, so weight changes only affect tasks
        /// still waiting.
        /// </summary>
        public void ChangePriority(ServerTaskWeight weight)
        {
            if (!ServerTaskStates.Queued.Contains(State)) throw new DomainException($"{Id} cannot be prioritized as it is not in the task queue.");

            Weight = weight;
        }

        /// <summary>
        /// Requires Queued and a non-default queue time. StartTime is set only on the first start,
        /// so a paused and resumed task keeps its original start and GetDuration covers the pause.
        /// The pipeline is replaced on every start.
        /// </summary>
        public virtual void StartExecuting(string serverVersion, DateTimeOffset startTime, ExecutionPipeline executionPipeline)
        {
            if (State != ServerTaskState.Queued) throw new DomainException("A task must be in the Queued state before it can be started.");
            if (QueueTime == default) throw new DomainException("Tasks must have a valid queue time before they can be started.");

            ServerVersion = serverVersion;
            StartTime ??= startTime;
            State = ServerTaskState.Executing;
            ExecutionPipeline = executionPipeline;

            // A resumed task clears the pause flag and raises a resumed event; a first start
            // raises a started event.
            if (IsPaused)
            {
                IsPaused = false;
                this.DomainEvents.Raise(new ServerTaskResumedDomainEvent(this));
            }
            else
            {
                this.DomainEvents.Raise(new ServerTaskStartedDomainEvent(this));
            }
        }

        /// <summary>
        /// There is no state guard. The message replaces any earlier ErrorMessage, and the task is
        /// marked completed at failedTime.
        /// </summary>
        public void Fail(string message, DateTimeOffset failedTime)
        {
            this.ErrorMessage = message;
            this.State = ServerTaskState.Failed;
            this.CompletedTime = failedTime;
            this.BusinessProcessState = BusinessProcessState.Completed;
            this.DomainEvents.Raise(new ServerTaskFailedDomainEvent(this));
        }

        /// <summary>
        /// There is no state guard. Unlike Fail, ErrorMessage is left untouched.
        /// </summary>
        public void Timeout(DateTimeOffset timedOutTime)
        {
            this.State = ServerTaskState.TimedOut;
            this.CompletedTime = timedOutTime;
            this.BusinessProcessState = BusinessProcessState.Completed;
            this.DomainEvents.Raise(new ServerTaskTimedOutDomainEvent(this));
        }

        /// <summary>
        /// Cancels a server task through a series of allowed transitions
        /// </summary>
        /// <param name="cancelImmediately">If true, this is a request to cancel immediately, regardless of the current state of the task.
        /// If false, this is a request to cancel when safe, during the workflow cancellation process.</param>
        /// <param name="cancelledTime">When is it considered canceled</param>
        /// <param name="reason">The reason for the cancellation, appended to the error message</param>
        /// <exception cref="DomainException">In case of undesired transition</exception>
        public void Cancel(bool cancelImmediately, DateTimeOffset cancelledTime,  string? reason = null)
        {
            // New or Queued goes straight to Canceled. Executing goes to Canceled when
            // cancelImmediately is true, otherwise to Cancelling. A second call while Cancelling
            // finishes the cancel. Any terminal state throws.
            switch (State)
            {
                case ServerTaskState.New:
                case ServerTaskState.Queued:
                    State = ServerTaskState.Canceled;
                    break;

                case ServerTaskState.Executing:
                    State = cancelImmediately ? ServerTaskState.Canceled : ServerTaskState.Cancelling;
                    break;

                case ServerTaskState.Cancelling:
                    State = ServerTaskState.Canceled;
                    break;

                default:
                    throw new DomainException($"The task was in the {State} state and may not be canceled.");
            }

            //if the process is done we set some metadata and event
            if (State == ServerTaskState.Canceled)
            {
                // CompletedTime is set only when the cancel finishes, so GetDuration keeps using
                // now while the task is Cancelling.
                CompletedTime = cancelledTime;
                this.BusinessProcessState = BusinessProcessState.Completed;
                this.DomainEvents.Raise(new ServerTaskCancelledDomainEvent(this));
            }
            else
            {
                // Cancelling keeps the business process open; a later Cancel call or
                // CancelTaskAfterServerFailure closes it.
                this.BusinessProcessState = BusinessProcessState.InProgress;
                this.DomainEvents.Raise(new ServerTaskCancellingDomainEvent(this));
            }

            if (reason != null)
            {
                // The reason always starts with a CRLF. If ErrorMessage was empty or null, the
                // message therefore begins with a line break.
                this.ErrorMessage += "\r\n" + reason;
            }
        }

        /// <summary>
        /// Accepts only Executing or Cancelling. Both paths cancel immediately, so the task always
        /// ends Canceled with an explanatory reason appended to ErrorMessage.
        /// </summary>
        public void CancelTaskAfterServerFailure(DateTimeOffset cancelledTime)
        {
            switch (State)
            {
                case ServerTaskState.Executing:
                    Cancel(true, cancelledTime, "The task was executing, but the CalvaDor process that was executing the task was terminated unexpectedly, or the Calvador computer shut down, potentially leaving this task in an inconsistent state. Please check the Calvador log files for reasons for the termination.");
                    break;
                case ServerTaskState.Cancelling:
                    Cancel(true, cancelledTime, "The task was in the process of being canceled, but the CalvaDor process that was executing the task was terminated before the task could be fully canceled. This task may be in an inconsistent state.");
                    break;
                default:
                    throw new DomainException($"The task was in the {State} state and may not be canceled.");
            }
        }

        /// <summary>
        /// There is no state guard. Success is set and the business process is closed at
        /// completedTime.
        /// </summary>
        public virtual void Complete(DateTimeOffset completedTime)
        {
            CompletedTime = completedTime;
            State = ServerTaskState.Success;
            this.BusinessProcessState = BusinessProcessState.Completed;
            this.DomainEvents.Raise(new ServerTaskSucceededDomainEvent(this));
        }

        /// <summary>
        /// The current and new states must both be in StatesThatCanBeChanged and must differ.
        /// CompletedTime and ErrorMessage stay as they were, and the reason goes only into the
        /// raised event.
        /// </summary>
        public void MarkAs(ServerTaskState newState, string reason)
        {
            if (!StatesThatCanBeChanged.Contains(State)) throw new DomainException($"The task is currently in the {State} state and can not be changed. It can only be changed out of the states: {string.Join(", ", StatesThatCanBeChanged)}.");
            if (!StatesThatCanBeChanged.Contains(newState)) throw new DomainException($"The task state can not be changed to the selected state. It can only be changed out of the states: {string.Join(", ", StatesThatCanBeChanged)}.");
            if (newState == State) throw new DomainException("The task is already in the state.");

            State = newState;

            this.DomainEvents.Raise(new TaskMarkedAsNewStateDomainEvent(this, reason));
        }

        /// <summary>
        /// Holds every property stored as one serialized value rather than as separate columns.
        /// Arguments starts as null!, so construction paths must assign it; the public constructor
        /// and CreateHistorical do.
        /// </summary>
        public record JsonColumn : IDeepCloneable<JsonColumn>
        {
            public JObject Arguments { get; set; } = null!;
            public PropertiesDictionary Properties { get; set; } = new PropertiesDictionary();
            public TimeSpan QueueTimeExpiry { get; set; }
            public TimeSpan ExecutionTimeExpiry { get; set; }
            public string? ServerVersion { get; set; }
            public string? LogDifferentiationToken { get; set; }
            public string? AdditionalDescription { get; set; }
            public int EstimatedDurationSeconds { get; set; }
            public int EstimatedRemainingQueueDurationSeconds { get; set; }
            public int ChildTaskCount { get; set; }
            public ExecutionPipeline? ExecutionPipeline { get; set; }

            /// <summary>
            /// `with` makes a shallow copy. Arguments is then deep-cloned and Properties copied
            /// into a new dictionary, so the clone shares neither with the source, while the
            /// remaining members are copied as they are.
            /// </summary>
            public JsonColumn DeepClone()
            {
                return this with
                {
                    Arguments = (JObject)this.Arguments.DeepClone(),
                    Properties = new PropertiesDictionary(this.Properties),
                };
            }
        };

        /// <summary>
        /// Rejects a null space id, then builds a New task named "Health" at Normal weight with
        /// arguments for the single machine. Despite the method name, Queue must still be called to
        /// move it to Queued.
        /// </summary>
        public static ServerTask QueueInitialHealthCheck(ServerTaskId id, SpaceId spaceId, Machine machine, DateTimeOffset queueTime)
        {
            if (spaceId == null)
            {
                throw new ArgumentOutOfRangeException(nameof(spaceId), "spaceId cannot be null");
            }

            var initialHealthCheck = new ServerTask(spaceId, id, "Health", "Initial Health Check for " + machine.Name, queueTime, TaskWeights.Normal);
            initialHealthCheck.ChangeArguments(HealthCheckTaskArguments.ForMachine(machine), new ServerTaskArgumentsJsonSerializer());
            return initialHealthCheck;
        }

        /// <summary>
        /// Same pattern as the single-machine factory, but the caller supplies the description and
        /// the arguments list every given machine.
        /// </summary>
        public static ServerTask QueueHealthCheckForMachines(ServerTaskId id, SpaceId spaceId, string description, IEnumerable<Machine> machines, DateTimeOffset queueTime)
        {
            if (spaceId == null)
            {
                throw new ArgumentOutOfRangeException(nameof(spaceId), "spaceId cannot be null");
            }

            var initialHealthCheck = new ServerTask(spaceId, id, "Health", description, queueTime, TaskWeights.Normal);
            initialHealthCheck.ChangeArguments(HealthCheckTaskArguments.ForMachines(machines), new ServerTaskArgumentsJsonSerializer());
            return initialHealthCheck;
        }

        /// <summary>
        /// Targets every machine under the given policy; a null space id throws
        /// ArgumentNullException here.
        /// </summary>
        public static ServerTask QueueHealthCheckForMachinePolicy(ServerTaskId id, SpaceId spaceId, MachinePolicy machinePolicy, DateTimeOffset queueTime)
        {
            if (spaceId == null)
            {
                throw new ArgumentNullException(nameof(spaceId), "spaceId cannot be null");
            }

            var initialHealthCheck = new ServerTask(spaceId, id, "Health", "Check target health for " + machinePolicy.Name, queueTime, TaskWeights.Normal);
            initialHealthCheck.ChangeArguments(HealthCheckTaskArguments.ForMachinePolicy(machinePolicy), new ServerTaskArgumentsJsonSerializer());
            return initialHealthCheck;
        }

        /// <summary>
        /// Takes no machine list; the arguments come from HealthCheckTaskArguments.ForCloudTargets.
        /// </summary>
        public static ServerTask QueueHealthCheckForCloudTargets(ServerTaskId id, SpaceId spaceId, DateTimeOffset queueTime)
        {
            if (spaceId == null)
            {
                throw new ArgumentNullException(nameof(spaceId), "spaceId cannot be null");
            }

            var initialHealthCheck = new ServerTask(spaceId, id, "Health", "Check target health for cloud targets", queueTime, TaskWeights.Normal);
            initialHealthCheck.ChangeArguments(HealthCheckTaskArguments.ForCloudTargets(), new ServerTaskArgumentsJsonSerializer());
            return initialHealthCheck;
        }
    }
}
