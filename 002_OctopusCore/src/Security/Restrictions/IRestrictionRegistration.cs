/*
 * Registers the restriction with an Autofac ContainerBuilder and returns the registration builder.
 */
using Autofac;
using Autofac.Builder;

namespace Octopus.Core.Security.Restrictions;

public interface IRestrictionRegistration
{
    IRegistrationBuilder<object, IConcreteActivatorData, SingleRegistrationStyle> Register(ContainerBuilder builder);
}
