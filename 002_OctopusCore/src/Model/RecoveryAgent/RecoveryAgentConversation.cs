/*
 * Records one recovery agent run for a server task: the user's prompt, token counts, duration,
 * completion time, tracing ids and the sequence of conversation events. The events are held as a
 * JSON array inside a private Json column object, which the entity configuration maps to a single
 * string column, and callers see them only as a read-only list. The identifying ids are fixed at
 * construction, and ChangeConversationContent replaces all the other content in one call.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;
using Octopus.Core.Features.RecoveryAgent.MessageContracts;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.RecoveryAgent
{
    [SkipAutomaticAuditing]
    public class RecoveryAgentConversation : Aggregate, IMayHaveSpace, IDocument<RecoveryAgentConversationId>, IAmExcludedFromAuditFilterDocumentTypes
    {
        /// <summary>
        /// Private parameterless constructor that fills in placeholder values. The null-forgiving
        /// assignments only silence nullable warnings, CompletedTime starts at Instant.MinValue and
        /// the events array starts empty.
        /// </summary>
        private RecoveryAgentConversation()
        {
            Id = null!;
            SpaceId = null!;
            UserId = null!;
            ServerTaskId = null!;
            UserPrompt = null!;
            CompletedTime = Instant.MinValue;
            Json = new JsonColumn();
        }

        public RecoveryAgentConversation(
            RecoveryAgentConversationId id,
            ServerTaskId serverTaskId,
            SpaceId spaceId,
            UserId userId,
            ProjectId projectId,
            string userPrompt,
            int? inputTokenCount,
            int? outputTokenCount,
            int? totalTokenCount,
            long durationMilliseconds,
            Instant completedTime,
            string? traceId,
            string? spanId,
            string conversationEventsJson)
        {
            Id = id;
            ServerTaskId = serverTaskId;
            SpaceId = spaceId;
            UserId = userId;
            ProjectId = projectId;
            UserPrompt = userPrompt;
            InputTokenCount = inputTokenCount;
            OutputTokenCount = outputTokenCount;
            TotalTokenCount = totalTokenCount;
            DurationMilliseconds = durationMilliseconds;
            CompletedTime = completedTime;
            TraceId = traceId;
            SpanId = spanId;
            // JArray.Parse throws if the text is not a JSON array, so construction fails instead
            // of producing a conversation without an events array.
            Json = new JsonColumn
            {
                ConversationEvents = JArray.Parse(conversationEventsJson)
            };
        }

        public RecoveryAgentConversationId Id { get; private set; }

        public ServerTaskId ServerTaskId { get; private set; }

        public SpaceId SpaceId { get; private set; }

        public UserId UserId { get; private set; }

        public ProjectId ProjectId { get; private set; }

        public string UserPrompt { get; private set; }

        public int? InputTokenCount { get; private set; }

        public int? OutputTokenCount { get; private set; }

        public int? TotalTokenCount { get; private set; }

        public long DurationMilliseconds { get; private set; }

        public Instant CompletedTime { get; private set; }

        public string? TraceId { get; private set; }

        public string? SpanId { get; private set; }

        public void ChangeConversationContent(
            string userPrompt,
            int? inputTokenCount,
            int? outputTokenCount,
            int? totalTokenCount,
            long durationMilliseconds,
            Instant completedTime,
            string? traceId,
            string? spanId,
            string conversationEventsJson)
        {
            UserPrompt = userPrompt;
            InputTokenCount = inputTokenCount;
            OutputTokenCount = outputTokenCount;
            TotalTokenCount = totalTokenCount;
            DurationMilliseconds = durationMilliseconds;
            CompletedTime = completedTime;
            TraceId = traceId;
            SpanId = spanId;
            // Swaps the events array inside the existing Json object; no new JsonColumn is
            // assigned.
            Json.ConversationEvents = JArray.Parse(conversationEventsJson);
        }

        /// <summary>
        /// Private and skipped by Json.NET serialization. The entity configuration reaches this
        /// property by the string name "Json", so renaming it breaks that mapping.
        /// </summary>
        [JsonIgnore]
        JsonColumn Json { get; set; }

        /// <summary>
        /// Not mapped as a column of its own. Each read builds a new list from the stored array, so
        /// callers cannot add or remove events through it.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public IReadOnlyList<JToken> ConversationEvents => Json.ConversationEvents.ToList().AsReadOnly();

        /// <summary>
        /// Name reuses the id's string value.
        /// </summary>
        public string Name => Id.Value;

        public record JsonColumn
        {
            public JArray ConversationEvents { get; set; } = new();
        }
    }
}
