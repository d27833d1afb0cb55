/*
 * Overrides nothing, leaving every check for any model type to the SystemDocumentRestriction
 * defaults.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class NoSystemRestriction<TModel> : SystemDocumentRestriction<TModel> where TModel: class
    {
    }
}
