/*
 * Restriction that overrides nothing, so the Restriction base behaviour applies.
 */
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class NoRestrictions<TModel> : Restriction<TModel> where TModel : class
    {
        // No-op
    }
}
