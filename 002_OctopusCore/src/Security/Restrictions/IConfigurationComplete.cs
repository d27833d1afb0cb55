namespace Octopus.Core.Security.Restrictions;

/// <summary>
/// The end of a restriction builder chain: a definition returns it to show that its chain added a
/// restriction.
/// </summary>
public interface IConfigurationComplete
{
}
