/*
 * Registers a combined restriction in an Autofac container builder. Both child registrations are
 * registered first, each keyed by its own registration object. A factory registration then
 * resolves those two keyed restrictions and wraps them in an AND or OR composite, chosen by the
 * stored operator. The composite's builder is returned so the caller can key it in turn, which
 * lets a composite serve as a child of another composite.
 */
using System;
using Autofac;
using Autofac.Builder;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions;

public abstract class CompositeRegistration<TDocument, TPartitionPrincipal> : IRestrictionRegistration
    where TDocument : class
    where TPartitionPrincipal : ISinglePartitionPrincipal
{
    private readonly IRestrictionRegistration leftRegistration;
    private readonly IRestrictionRegistration rightRegistration;
    private readonly RestrictionCombinationOperator combinationOperator;

    protected CompositeRegistration(IRestrictionRegistration leftRegistration, IRestrictionRegistration rightRegistration, RestrictionCombinationOperator combinationOperator)
    {
        this.leftRegistration = leftRegistration;
        this.rightRegistration = rightRegistration;
        this.combinationOperator = combinationOperator;
    }

    public IRegistrationBuilder<object, IConcreteActivatorData, SingleRegistrationStyle> Register(ContainerBuilder builder)
    {
        // Keying by the registration instance keeps two children of the same restriction type
        // apart, so the factory below resolves exactly the pair this composite was built with.
        leftRegistration.Register(builder)
            .Keyed<IRestriction<TDocument, TPartitionPrincipal>>(leftRegistration);

        rightRegistration.Register(builder)
            .Keyed<IRestriction<TDocument, TPartitionPrincipal>>(rightRegistration);

        return builder.Register(c => CreateRestriction(
                c.ResolveKeyed<IRestriction<TDocument, TPartitionPrincipal>>(leftRegistration),
                c.ResolveKeyed<IRestriction<TDocument, TPartitionPrincipal>>(rightRegistration)
            ));
    }

    IRestriction<TDocument, TPartitionPrincipal> CreateRestriction(IRestriction<TDocument, TPartitionPrincipal> leftRestriction, IRestriction<TDocument, TPartitionPrincipal> rightRestriction)
    {
        // Any operator value other than And or Or throws when the factory runs, that is at resolve
        // time rather than when Register is called.
        return combinationOperator switch
        {
            RestrictionCombinationOperator.And => new CompositeAndRestriction<TDocument, TPartitionPrincipal>(leftRestriction, rightRestriction),
            RestrictionCombinationOperator.Or => new CompositeOrRestriction<TDocument, TPartitionPrincipal>(leftRestriction, rightRestriction),
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
