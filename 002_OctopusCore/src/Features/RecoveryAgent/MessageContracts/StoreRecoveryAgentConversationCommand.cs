/*
 * Command contract carrying a finished recovery agent conversation to store against a server task.
 * It holds the owning task, space and user, the prompt, timing, an optional project, token counts,
 * tracing IDs and the conversation events as one string. The public constructor sets only the
 * required values. ProjectId, the token counts, TraceId and SpanId must be set through their
 * properties afterwards.
 */
using System.ComponentModel.DataAnnotations;
using NodaTime;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.RecoveryAgent.MessageContracts
{
    [MessageContract]
    public class StoreRecoveryAgentConversationCommand: ICommand<StoreRecoveryAgentConversationCommand, StoreRecoveryAgentConversationResponse>
    {
        protected StoreRecoveryAgentConversationCommand()
        {
        }

        public StoreRecoveryAgentConversationCommand(ServerTaskId serverTaskId, SpaceId spaceId, UserId userId, string userPrompt, long durationMilliseconds, Instant completedTime, string conversationEvents)
        {
            ServerTaskId = serverTaskId;
            SpaceId = spaceId;
            UserId = userId;
            UserPrompt = userPrompt;
            DurationMilliseconds = durationMilliseconds;
            CompletedTime = completedTime;
            ConversationEvents = conversationEvents;
        }

        [Required]
        public ServerTaskId ServerTaskId { get; set; } = null!;

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public UserId UserId { get; set; } = null!;

        [Optional]
        public ProjectId? ProjectId { get; set; }

        [Required]
        public string UserPrompt { get; set; } = null!;

        /// <summary>
        /// The token counts are nullable, and null means no count was supplied; the handler passes
        /// all three through unchanged.
        /// </summary>
        [Optional]
        public int? InputTokenCount { get; set; }

        [Optional]
        public int? OutputTokenCount { get; set; }

        [Optional]
        public int? TotalTokenCount { get; set; }

        /// <summary>
        /// The duration is a long count of milliseconds, for example 1500 for one and a half
        /// seconds.
        /// </summary>
        [Required]
        public long DurationMilliseconds { get; set; }

        /// <summary>
        /// NodaTime's Instant is a point on the global timeline with no time zone attached.
        /// </summary>
        [Required]
        public Instant CompletedTime { get; set; }

        [Optional]
        public string? TraceId { get; set; }

        [Optional]
        public string? SpanId { get; set; }

        [Required]
        public string ConversationEvents { get; set; } = null!;
    }
}
