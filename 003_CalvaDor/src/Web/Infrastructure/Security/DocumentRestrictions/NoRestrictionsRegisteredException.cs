/*
 * Reports that no restrictions were supplied for a document type, naming that type in the message.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class NoRestrictionsRegisteredException<TDocument> : Exception
    {
        public NoRestrictionsRegisteredException()
            : base($"No restrictions have been defined for {typeof(TDocument).Name}. Ensure {typeof(DocumentRestrictions<>).Name} has been subclassed for this document type.")
        {
        }
    }
}
