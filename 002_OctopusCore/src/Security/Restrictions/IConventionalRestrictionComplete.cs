namespace Octopus.Core.Security.Restrictions;

/// <summary>
/// The last step of the conventional chain (view, edit, create, delete): all four were chosen.
/// </summary>
public interface IConventionalRestrictionComplete
{
}
