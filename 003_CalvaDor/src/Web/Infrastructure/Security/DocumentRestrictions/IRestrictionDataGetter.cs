/*
 * Fetches data from an identified model; in TModel lets a getter for a base model serve derived
 * models, and out TData lets its result be read as a base type.
 */
using Octopus.Data.Model;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public interface IRestrictionDataGetter<in TModel, out TData> where TModel : class, IId
    {
        TData FetchData(TModel model);
    }
}
