/*
 * Builds a document type's space restriction registration from a fluent chain of conventional and
 * custom restrictions joined by And and Or. The root builder keeps the current registration. Each
 * add sets it and returns a composer whose callback replaces it with a composite of the old
 * registration and a new one. And or Or followed by an add nests to the left, so A.And().B.Or().C
 * ends as Or(And(A, B), C). The overloads that take a nested builder group their part first, so
 * A.And(x => B.Or().C) ends as And(A, Or(B, C)). Build throws unless some add ran.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions;

class CompositionRootNodeSpaceRestrictionBuilder<TDocument, TKey> : ISpaceRestrictionBuilder<TDocument, TKey>, ISpaceRestrictionBuilderNone where TDocument : class, IId<TKey>, IMayHaveSpace
{
    ISpaceRegistration? Registration { get; set; }

    public ISpaceRegistration Build(Func<ISpaceRestrictionBuilder<TDocument, TKey>, IConfigurationComplete> configureRestrictions)
    {
        configureRestrictions(this);
        // Reached when the configuration returned without calling any add method, for example a
        // nested And whose builder adds nothing; the exception names the document type.
        if (Registration == null) throw new MissingOrInvalidRestrictionRegistration(new[] { typeof(TDocument) });
        return Registration;
    }

    /// <param name="conventions">Defines conditions that group or set the available scopes</param>
    /// <param name="scoping">Defines for the model property that represents scopes for the model type</param>
    public IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>> AddConventionalRestriction(
        Func<IConventionalRestrictionView, IConventionalRestrictionComplete> conventions, 
        Func<IScopeTo<TDocument, TKey>, IScopeTo<TDocument, TKey>> scoping)
    {
        var conventionRestriction = new ConventionBuilder().Build(conventions);
        var scopes = new ScopesBuilder<TDocument, TKey>().Build(scoping);
        // A later add on this root builder overwrites the registration rather than combining with
        // it; only the composer joins restrictions.
        Registration = new ConventionalSpaceRestrictionRegistration<TDocument, TKey>(conventionRestriction, scopes);
        // The lambda reads Registration when it runs, not when the composer is made, so each And
        // or Or wraps whatever the chain has built so far.
        return new SpaceRestrictionComposer<TDocument, TKey>(compose => Registration = compose(Registration));
    }

    public IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>> AddCustomRestriction<TRestriction>() where TRestriction : IRestriction<TDocument, ISpacePartitionPrincipal>
    {
        Registration = new SpaceDocumentRestrictionRegistration<TRestriction, TDocument, TKey>();
        return new SpaceRestrictionComposer<TDocument, TKey>(compose => Registration = compose(Registration));
    }

    /// <summary>
    /// SpaceRestrictionComposer also implements IConfigurationComplete, which lets the composer be
    /// returned as the finished configuration.
    /// </summary>
    public IConfigurationComplete NoRestrictions() => AddCustomRestriction<NoSpaceRestrictions<TDocument>>();
}

class SpaceRestrictionComposer<TDocument, TKey> : IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>>, IConfigurationComplete where TDocument : class, IId<TKey>, IMayHaveSpace
{
    /// <summary>
    /// Callback into the root builder; it receives a function from the current registration to its
    /// replacement.
    /// </summary>
    private readonly Action<Func<ISpaceRegistration, ISpaceRegistration>> registerByComposing;

    public SpaceRestrictionComposer(Action<Func<ISpaceRegistration, ISpaceRegistration>> registerByComposing)
    {
        this.registerByComposing = registerByComposing;
    }

    /// <summary>
    /// The builder returned here does not store its restriction. When an add runs on it, this
    /// callback wraps the existing registration and the new one with And, then hands back this
    /// composer so the chain can go on.
    /// </summary>
    public ISpaceRestrictionBuilderOptions<TDocument, TKey> And() => new SpaceRestrictionBuilder<TDocument, TKey>(newRestriction =>
    {
        registerByComposing(existingRegistration => new CompositeSpaceRegistration<TDocument>(existingRegistration, newRestriction, RestrictionCombinationOperator.And));
        return this;
    });

    public IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>> And(Func<ISpaceRestrictionBuilderOptions<TDocument, TKey>, IConfigurationComplete> nestedRestrictionBuilder)
    {
        // A separate root builder builds the nested group on its own, and it throws if the nested
        // configuration adds nothing.
        var newRestriction = new CompositionRootNodeSpaceRestrictionBuilder<TDocument, TKey>().Build(nestedRestrictionBuilder);
        registerByComposing(existingRegistration => new CompositeSpaceRegistration<TDocument>(existingRegistration, newRestriction, RestrictionCombinationOperator.And));
        return this;
    }

    public ISpaceRestrictionBuilderOptions<TDocument, TKey> Or() => new SpaceRestrictionBuilder<TDocument, TKey>(newRestriction =>
    {
        registerByComposing(existingRegistration => new CompositeSpaceRegistration<TDocument>(existingRegistration, newRestriction, RestrictionCombinationOperator.Or));
        return this;
    });

    public IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>> Or(Func<ISpaceRestrictionBuilderOptions<TDocument, TKey>, IConfigurationComplete> nestedRestrictionBuilder)
    {
        var newRestriction = new CompositionRootNodeSpaceRestrictionBuilder<TDocument, TKey>().Build(nestedRestrictionBuilder);
        registerByComposing(existingRegistration => new CompositeSpaceRegistration<TDocument>(existingRegistration, newRestriction, RestrictionCombinationOperator.Or));
        return this;
    }
}

class SpaceRestrictionBuilder<TDocument, TKey> : ISpaceRestrictionBuilderOptions<TDocument, TKey> where TDocument : class, IId<TKey>, IMayHaveSpace
{
    /// <summary>
    /// Supplied by the composer; it takes the newly built registration and returns the composer so
    /// the chain can continue.
    /// </summary>
    private readonly Func<ISpaceRegistration, IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>>> register;

    public SpaceRestrictionBuilder(Func<ISpaceRegistration, IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>>> register)
    {
        this.register = register;
    }

    /// <param name="conventions">Defines conditions that group or set the available scopes</param>
    /// <param name="scoping">Defines for the model property that represents scopes for the model type</param>
    public IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>> AddConventionalRestriction(
        Func<IConventionalRestrictionView, IConventionalRestrictionComplete> conventions, 
        Func<IScopeTo<TDocument, TKey>, IScopeTo<TDocument, TKey>> scoping)
    {
        var conventionBasedRestriction = new ConventionBuilder().Build(conventions);
        var scopes = new ScopesBuilder<TDocument, TKey>().Build(scoping);
        return register(new ConventionalSpaceRestrictionRegistration<TDocument, TKey>(conventionBasedRestriction, scopes));
    }

    public IRestrictionComposer<ISpaceRestrictionBuilderOptions<TDocument, TKey>> AddCustomRestriction<TRestriction>() where TRestriction : IRestriction<TDocument, ISpacePartitionPrincipal> => register(new SpaceDocumentRestrictionRegistration<TRestriction, TDocument, TKey>());
}
