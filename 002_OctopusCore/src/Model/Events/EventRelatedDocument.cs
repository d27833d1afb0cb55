using Octopus.Data.Model;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Events
{
    /// <summary>
    /// Links an event to a document id so events can be found by the documents they mention.
    /// </summary>
    public class EventRelatedDocument : IDocument<int>, IAmExcludedFromAuditFilterDocumentTypes
    {
        // We don't want the EF constructor to be public. We do want it to be present so that we can get rid of
        // JSON.net entirely from the persistent storage layer, since we will then trust that we're using EF correctly
        // and everything is being mapped to a property.
        [JsonConstructor]
        protected EventRelatedDocument() {} // This is only here for EF. Do not use.

        public EventRelatedDocument(int id) : this()
        {
            Id = id;
        }
        
        public int Id { get; private set; }
        public string RelatedDocumentId { get; set; }
        /// <summary>
        /// Derived from RelatedDocumentId up to its first dash; the setter ignores values so EF can
        /// map it as a stored column. An id without a dash makes the getter throw.
        /// </summary>
        public string RelatedDocumentIdPrefix
        {
            get => RelatedDocumentId.Substring(0, RelatedDocumentId.IndexOf('-')); 
            set {}
        }
        public string EventId { get; set; }
        /// <summary>
        /// The name of a related document row is just its numeric id.
        /// </summary>
        string INamed.Name => Id.ToString();
    }
}
