/*
 * Persistence rule for models that reference related documents: after the resource is mapped onto
 * the model and before it is stored, it rewrites the model's special related-document references.
 */
namespace CalvaDor.Web.Api.Rules
{
    using Octopus.Core.Model;
    using CalvaDor.Web.Infrastructure.Api;

    public class RestrictablePropertiesWillBeUpdatedRule : PersistenceRule<IReferenceRelatedDocuments, object>
    {
        public override string Description =>
            "Project and environment IDs can be included in `RelatedDocumentIds` if permission to access the resource is restricted.";

        protected override void AfterMapBeforeStore(IReferenceRelatedDocuments model, object resource, ISpecialRuleContext context)
        {
            // This runs before store, so the saved model holds the rewritten references.
            RelatedDocumentReferences.DenormalizeSpecialRelatedDocumentReferences(model);
        }

        /// <summary>
        /// Nothing happens after saving.
        /// </summary>
        public void AfterSave(object model, object resource)
        { }
    }
}
