/*
 * Models an approval attached to a server task as a business-process aggregate. Identity, task,
 * space, provider and state are stored as columns, while the connection id, cached change and
 * failure counter live in a nested JSON object. Callers refresh the cached change with
 * UpdateCachedChange or report a failed refresh with TrackFailedCacheUpdate. The third consecutive
 * failure completes the process and raises ApprovalUpdateFailedDomainEvent, which
 * FailAssociatedServerTask uses to fail the server task. The unique constraint allows only one
 * approval per ApprovalProviderId.
 */
using System;
using Octopus.Core.Features.Spaces;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using ServerTaskApprovalId = Octopus.Core.Model.ServerTaskApproval.ServerTaskApprovalId;

namespace Octopus.Core.Model.ServerTaskApproval
{
    [SkipAutomaticAuditing]
    [UniqueConstraint("ServerTaskApproval_ServerTaskApprovalProvider", "A server task approval with this approval provider already exists. Please choose a different approval provider.", nameof(ApprovalProviderId))]
    public partial class ServerTaskApproval : Aggregate, ICanChangeSpace, IBusinessProcess, IId<ServerTaskApprovalId>
    {
        /// <summary>
        /// Threshold for consecutive failed refreshes: counts 1 and 2 are tolerated, and the third
        /// triggers Fail.
        /// </summary>
        public const int MaxFailedCacheUpdates = 3;

        /// <summary>
        /// Takes the full stored state, including an already-built JSON object; the public
        /// constructor funnels into it.
        /// </summary>
        ServerTaskApproval(ServerTaskApprovalId id, ServerTaskId serverTaskId, string approvalId, SpaceId spaceId, ApprovalProviderId approvalProviderId, BusinessProcessState businessProcessState, JsonColumn json)
        {
            Id = id;
            ServerTaskId = serverTaskId;
            ApprovalId = approvalId;
            SpaceId = spaceId;
            ApprovalProviderId = approvalProviderId;
            BusinessProcessState = businessProcessState;
            Json = json;
        }

        /// <summary>
        /// New approvals start InProgress with a failure count of zero and no LastModifiedTime.
        /// </summary>
        public ServerTaskApproval(ServerTaskApprovalId id, ServerTaskId serverTaskId, string approvalId, SpaceId spaceId, ApprovalProviderId approvalProviderId, string approvalConnectionId, Change change)
            : this(id, serverTaskId, approvalId, spaceId, approvalProviderId, BusinessProcessState.InProgress, new JsonColumn(approvalConnectionId, change, 0))
        {
        }

        public ServerTaskApprovalId Id { get; private set; }
        public ServerTaskId ServerTaskId { get; private set; }
        public string ApprovalId { get; private set; }
        public ApprovalProviderId ApprovalProviderId { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public BusinessProcessState BusinessProcessState { get; private set; }

        /// <summary>
        /// The NotMapped properties proxy to Json, so their values are persisted only through the
        /// converted Json column, not as columns of their own.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string ApprovalConnectionId { get => Json.ApprovalConnectionId; set => Json.ApprovalConnectionId = value; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string Name => Json.Name;
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public DateTimeOffset? LastModifiedTime { get => Json.LastModifiedTime; set => Json.LastModifiedTime = value; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public Change Change { get => Json.Change; private set => Json.Change = value; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int ConsecutiveCacheUpdateFailures { get => Json.ConsecutiveCacheUpdateFailures; private set => Json.ConsecutiveCacheUpdateFailures = value; }

        /// <summary>
        /// Never replaced; the setters above mutate this object in place. The entity configuration
        /// refers to it by the string "Json", so renaming it breaks that mapping.
        /// </summary>
        private JsonColumn Json { get; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// A successful refresh resets the streak, so only consecutive failures count. For example,
        /// fail, fail, succeed, fail leaves the count at 1.
        /// </summary>
        public void UpdateCachedChange(Change change)
        {
            Change = change;
            ConsecutiveCacheUpdateFailures = 0;
        }

        public void TrackFailedCacheUpdate()
        {
            ConsecutiveCacheUpdateFailures += 1;

            // Because the check is >= rather than ==, failures after the third still call Fail,
            // which then does nothing since the state is already Completed.
            if (ConsecutiveCacheUpdateFailures >= MaxFailedCacheUpdates)
            {
                Fail();
            }
        }

        /// <summary>
        /// The now argument is not used; the event only signals that a check is due.
        /// </summary>
        public void TimePasses(DateTimeOffset now)
        {
            DomainEvents.Raise(new ServerTaskApprovalCheckTimeHasPassedDomainEvent(this));
        }

        public void Complete()
        {
            BusinessProcessState = BusinessProcessState.Completed;
        }

        /// <summary>
        /// The Completed check makes failure one-shot: an approval already completed, by Complete
        /// or an earlier Fail, raises no event. The state is set before raising, so handlers see it
        /// as completed.
        /// </summary>
        void Fail()
        {
            if (BusinessProcessState != BusinessProcessState.Completed)
            {
                Complete();
                DomainEvents.Raise(new ApprovalUpdateFailedDomainEvent(this));
            }
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        internal partial class JsonColumn
        {
            public JsonColumn(string approvalConnectionId, Change change, int consecutiveCacheUpdateFailures)
            {
                ApprovalConnectionId = approvalConnectionId;
                Change = change;
                ConsecutiveCacheUpdateFailures = consecutiveCacheUpdateFailures;
            }

            public string ApprovalConnectionId { get; set; }
            /// <summary>
            /// Always the empty string, whatever the stored JSON held.
            /// </summary>
            public string Name => string.Empty;
            public DateTimeOffset? LastModifiedTime { get; set; }
            public Change Change { get; set; }
            public int ConsecutiveCacheUpdateFailures { get; set; }
        }

    }
}
