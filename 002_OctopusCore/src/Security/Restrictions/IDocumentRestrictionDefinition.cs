/*
 * A restriction definition whose ConfigureRestriction returns a TRegistration.
 */
namespace Octopus.Core.Security.Restrictions;

public interface IDocumentRestrictionDefinition<out TRegistration> : IRestrictionDefinition where TRegistration : IRestrictionRegistration
{
    TRegistration ConfigureRestriction();
}
