namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// Marks a feature toggle that switches on the optimized permission query for one model type; the restriction resolver
/// looks for the toggle whose type argument is the model it is filtering.
/// </summary>
public interface IOptimizedPermissionQueryFeatureToggle<TModel> where TModel : class
{
}
