/*
 * Exposes the current model to action filters as a nullable object.
 */
namespace CalvaDor.Web.Middleware.ActionFilters
{
    public interface IModelAccessor
    {
        object? Model { get; }
    }
}
