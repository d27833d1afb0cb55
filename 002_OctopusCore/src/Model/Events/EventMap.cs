/*
 * Maps Event documents, storing RelatedDocumentIds as a ReferenceCollection column and Message
 * with no length limit. Also maps EventRelatedDocument, which pairs an event id with one related
 * document id and has its document-type audit filter disabled.
 */
using System;
using Nevermore;
using CalvaDor.MessageContracts;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Events
{
    public class EventMap : DocumentMap<Event>
    {
        public EventMap()
        {
            Column<ReferenceCollection>(m => m.RelatedDocumentIds);
            // Project, environment, tenant and space ids may each be null.
            Column(m => m.ProjectId).Nullable();
            Column(m => m.EnvironmentId).Nullable();
            Column(m => m.TenantId).Nullable();
            Column(m => m.Category);
            Column(m => m.UserId);
            Column(m => m.Username);
            Column(m => m.Occurred);
            Column(m => m.UserAgent);
            Column(m => m.Message).WithMaxLength(int.MaxValue);
            Column(m => m.SpaceId).Nullable();
        }
    }
    
    [DocumentTypeAuditFilter(Enabled = false)]
    public class EventRelatedDocumentMap : DocumentMap<EventRelatedDocument>
    {
        public EventRelatedDocumentMap()
        {
            Column(m => m.EventId);
            Column(m => m.RelatedDocumentId).WithMaxLength(250);
        }
    }

}
