/*
 * Reads a model's current scope values into a ScopeRestrictionUnmodifiedData, using the
 * single-value and multi-value scope definitions supplied for that model type.
 */
using System.Linq;
using Octopus.Data.Model;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class ScopeRestrictionDataGetter<TModel, TDocumentScopes> : IRestrictionDataGetter<TModel, ScopeRestrictionUnmodifiedData> where TModel : class, IId
                                                                                                                                      where TDocumentScopes : IDocumentScopes<TModel>
    {
        private readonly IDocumentScopes<TModel> modelScopes;

        public ScopeRestrictionDataGetter(TDocumentScopes modelScopes)
        {
            this.modelScopes = modelScopes;
        }

        /// <summary>
        /// Each array keeps the order of the scope definitions. Null property values are kept here;
        /// GroupValuesByScope drops them later.
        /// </summary>
        public ScopeRestrictionUnmodifiedData FetchData(TModel model)
        {
            return new ScopeRestrictionUnmodifiedData
                   {
                       SingleValues = modelScopes.SingleValueScopes.Select(s => s.GetPropertyValueFrom(model)).ToArray(),
                       MulitValues = modelScopes.MultiValueScopes.Select(s => s.GetPropertyValueFrom(model)).ToArray()
                   };
        }
    }
}
