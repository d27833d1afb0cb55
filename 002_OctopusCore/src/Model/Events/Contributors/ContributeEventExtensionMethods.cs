/*
 * Builds created, modified and deleted event builders for any contributor and document pair. For
 * created and modified events, the space is taken from the document when it carries one.
 */
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Events.Contributors
{
    public static class ContributeEventExtensionMethods
    {
        /// <summary>
        /// The contributor argument is never read; it only lets these helpers be called as
        /// extension methods on contributors.
        /// </summary>
        public static EventBuilder CreatedEvent<TDocument, TKey>(this IContributeEvent<TDocument, TKey> eventContributor, TDocument document)
            where TDocument : class, IId<TKey>
        {
            return Event.Created<TDocument, TKey>(GetSpaceId(document), document);
        }

        public static EventBuilder ModifiedEvent<TDocument, TKey>(this IContributeEvent<TDocument, TKey> eventContributor, TDocument document)
            where TDocument : class, IId<TKey>
        {
            return Event.Modified<TDocument, TKey>(GetSpaceId(document), document);
        }

        public static EventBuilder DeletedEvent<TDocument, TKey>(this IContributeEvent<TDocument, TKey> eventContributor, TDocument document)
            where TDocument : class, IId<TKey>
        {
            // Unlike created and modified, no space id is passed for deletions.
            return Event.Deleted<TDocument, TKey>(document);
        }

        /// <summary>
        /// Documents that do not implement IMayHaveSpace yield null, producing an event with no
        /// space.
        /// </summary>
        static SpaceId? GetSpaceId<TDocument>(TDocument document)
        {
            return (document as IMayHaveSpace)?.SpaceId;
        }
    }
}
