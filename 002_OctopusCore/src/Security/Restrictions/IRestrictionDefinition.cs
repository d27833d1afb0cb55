namespace Octopus.Core.Security.Restrictions;

/// <summary>
/// The mark of a class that defines the access restrictions of a kind of document, or exempts a
/// kind from them. The restrictions module finds every such class in this assembly and registers
/// it.
/// </summary>
public interface IRestrictionDefinition
{
}
