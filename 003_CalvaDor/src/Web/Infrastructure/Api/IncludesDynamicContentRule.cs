/*
 * A load rule that does nothing when a model loads but reports that it invalidates the ETag.
 */
namespace CalvaDor.Web.Infrastructure.Api
{
    public class IncludesDynamicContentRule : ILoadRule
    {
        public string Description => "";

        public bool InvalidatesETag => true;

        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            
        }
    }
}
