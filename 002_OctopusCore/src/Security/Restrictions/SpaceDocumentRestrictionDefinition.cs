/*
 * Turns a document type's restriction definition into a container registration that always wraps
 * the configured restriction in the space-access decorator.
 */
using System.Collections.Generic;
using Autofac;
using Autofac.Builder;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions;

public abstract class SpaceDocumentRestrictionDefinition<TDocument, TKey> : IDocumentRestrictionDefinition<ISpaceRegistration> where TDocument : class, IId<TKey>, IMayHaveSpace
{
    protected abstract IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<TDocument, TKey> restrictionBuilder);

    /// <summary>
    /// Runs the subclass's fluent configuration through a fresh root builder, which throws if no
    /// restriction was chosen, then wraps the result.
    /// </summary>
    public ISpaceRegistration ConfigureRestriction() => new SpaceAccessRestrictionRegistration<TDocument>(new CompositionRootNodeSpaceRestrictionBuilder<TDocument, TKey>().Build(ConfigureRestriction));
}

public class SpaceAccessRestrictionRegistration<TDocument> : ISpaceRegistration where TDocument : class
{
    private readonly ISpaceRegistration inner;

    public SpaceAccessRestrictionRegistration(ISpaceRegistration inner)
    {
        this.inner = inner;
    }

    public IRegistrationBuilder<object, IConcreteActivatorData, SingleRegistrationStyle> Register(ContainerBuilder builder)
    {
        // The inner restriction is registered under a key equal to the inner registration object,
        // so the decorator registration below resolves that same instance by the same key.
        inner.Register(builder)
            .Keyed<IRestriction<TDocument, ISpacePartitionPrincipal>>(inner);

        // Returned so the caller can keep configuring the decorator's registration.
        return builder.Register(c => new SpaceAccessRestrictionDecorator<TDocument>(c.ResolveKeyed<IRestriction<TDocument, ISpacePartitionPrincipal>>(inner)));
    }

    public IEnumerable<ScopedPermission> GetApplicableScopedPermissions() => inner.GetApplicableScopedPermissions();
}
