/*
 * Combines exactly two restrictions on the same document type into one composite restriction.
 */
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    /// <summary>
    /// The generic parameters let each restriction be requested as a specific concrete type; both
    /// are handed to the base in that order.
    /// </summary>
    public class TypedCompositeRestriction<TDocument, TRestriction1, TRestriction2> : CompositeRestriction<TDocument>
        where TDocument : class
        where TRestriction1 : IRestriction<TDocument>
        where TRestriction2 : IRestriction<TDocument>
    {
        public TypedCompositeRestriction(TRestriction1 restriction1, TRestriction2 restriction2) : base(
            restriction1,
            restriction2)
        {
        }
    }
}
