/*
 * Exception whose message lists the short name of each given restriction type, joined by commas,
 * as lacking a valid registration.
 */
namespace Octopus.Core.Security.Restrictions;

public class MissingOrInvalidRestrictionRegistration(IEnumerable<Type> restrictionTypes) : Exception($"The following restriction implementations do not provide a valid {nameof(IRestrictionRegistration).WrapForegroundInCode()}: {string.Join(", ", restrictionTypes.Select(t => t.Name))}")
{
}
