using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.EventRetention.MessageContracts.Events
{
    /// <summary>
    /// Encapsulates an archived event is downloaded or imported.
    /// The details of the file who performed the action, and when.
    /// 
    /// Note this intentionally does not extend from AbstractTinyType, as the `File`
    /// tinytype name causes an AmbiguousMatchException in Serilog.Sinks.EventCollector.
    /// </summary>
    [MessageContract]
    public class ArchivedEventFileAccessedEvent : IUserActionedEvent
    {
        /// <summary>
        /// File details are plain strings and a double rather than tiny types.
        /// </summary>
        public ArchivedEventFileAccessedEvent(ArchivedEventFileEventType eventType, UserId performedBy, string fileName,
            string createdDate, double fileSize)
        {
            EventType = eventType;
            PerformedBy = performedBy;
            FileName = fileName;
            CreatedDate = createdDate;
            FileSize = fileSize;
        }

        /// <summary>
        /// Parameterless constructor for deserialization.
        /// </summary>
        protected ArchivedEventFileAccessedEvent()
        {
        }

        /// <summary>
        /// Every property is required, so none may be left unset when this event is validated.
        /// </summary>
        [Required]
        public ArchivedEventFileEventType EventType { get; }

        [Required]
        public UserId PerformedBy { get; }

        [Required]
        public string FileName { get; }

        [Required]
        public string CreatedDate { get; }

        [Required]
        public double FileSize { get; }
    }
}
