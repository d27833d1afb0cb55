namespace Octopus.Core.Security.Restrictions;

/// <summary>
/// A builder of conventional view/edit/create/delete restrictions.
/// </summary>
public interface IConventionalRestriction
{
}
