/*
 * Turns a document type's fluent restriction description into one IRestrictionRegistration, which
 * later registers restriction types with Autofac. A definition subclass receives the root builder,
 * and each Add call sets the root's Registration. The composer that Add returns folds every later
 * And or Or into that same Registration through a callback. A nested And/Or lambda is built on a
 * fresh root builder and attached as a single operand. Conventional registrations check their
 * permissions at build time and hand the conventions to the shared convention-based restriction
 * when Autofac activates it, while custom registrations only register the restriction type.
 */
using System;
using Autofac;
using Autofac.Builder;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Infrastructure;

namespace Octopus.Core.Security.Restrictions;

/// <summary>
/// Base class for system-partition definitions: subclasses only describe the restriction, and the
/// public method builds it.
/// </summary>
public abstract class SystemDocumentRestrictionDefinition<TDocument, TKey> : IDocumentRestrictionDefinition<IRestrictionRegistration>
    where TDocument : class, IId<TKey>
{
    public IRestrictionRegistration ConfigureRestriction()
    {
        // The subclass's configuration runs against a new root builder. Build throws
        // MissingOrInvalidRestrictionRegistration if that configuration added no restriction.
        var restrictionRegistration = new CompositionRootNodeSystemRestrictionBuilder<TDocument, TKey>().Build(ConfigureRestriction);
        return restrictionRegistration;
    }

    protected abstract IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<TDocument, TKey> restrictionBuilder);
}

/// <summary>
/// Root of one restriction tree, used once per Build call; an Add call on it overwrites
/// Registration.
/// </summary>
class CompositionRootNodeSystemRestrictionBuilder<TDocument, TKey> : ISystemRestrictionBuilder<TDocument, TKey>, ISystemRestrictionBuilderOptions<TDocument, TKey>, ISystemRestrictionBuilderNone
    where TDocument : class, IId<TKey>
{
    /// <summary>
    /// Holds the tree built so far; composers replace it with a composite that wraps the previous
    /// value.
    /// </summary>
    IRestrictionRegistration Registration { get; set; }

    public IRestrictionRegistration Build(Func<ISystemRestrictionBuilder<TDocument, TKey>, IConfigurationComplete> configureRestrictions)
    {
        configureRestrictions(this);

        // Null here means the configuration delegate never added a restriction.
        if (Registration == null)
            throw new MissingOrInvalidRestrictionRegistration(new[] { typeof(TDocument) });

        return Registration;
    }

    public IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>> AddConventionalRestriction(Func<IConventionalRestrictionView, IConventionalRestrictionComplete> conventions)
    {
        var conventionsForType = new ConventionBuilder().Build(conventions);
        Registration = new ConventionalSystemRestrictionRegistration<TDocument, TKey>(conventionsForType);
        // The composer captures a setter over this builder's Registration. Later And/Or calls on
        // the chain therefore wrap whatever the root holds at that moment.
        return new SystemRestrictionComposer<TDocument, TKey>(compose => { Registration = compose(Registration); });
    }

    public IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>> AddCustomRestriction<TRestriction>() where TRestriction : IRestriction<TDocument, ISystemPartitionPrincipal>
    {
        Registration = new SystemDocumentRestrictionRegistration<TRestriction, TDocument>();
        return new SystemRestrictionComposer<TDocument, TKey>(compose => { Registration = compose(Registration); });
    }

    /// <summary>
    /// Each shortcut adds one custom restriction type as the whole registration.
    /// </summary>
    public IConfigurationComplete SystemRunnerOnly() => AddCustomRestriction<SystemRunnerOnlyRestriction<TDocument>>();

    public IConfigurationComplete SystemAdministratorsOnly()
        =>
            AddCustomRestriction<SystemAdministratorsOnlyRestriction<TDocument>>();

    public IConfigurationComplete SystemAdministratorsOnlyCanModify() => AddCustomRestriction<OnlySystemAdministratorsCanModifyDataRestriction<TDocument>>();

    public IConfigurationComplete SystemConfiguratorsOnly() => AddCustomRestriction<SystemConfiguratorsOnlyRestrictionForSystemDocument<TDocument>>();

    public IConfigurationComplete SystemConfiguratorsCanModifyOnly() => AddCustomRestriction<OnlySystemConfiguratorsCanModifyDataRestriction<TDocument>>();

    public IConfigurationComplete NoRestrictions() => AddCustomRestriction<ModelRestrictionMap.NoSystemRestriction<TDocument>>();
}

/// <summary>
/// Chains operators onto the root's registration. For API keys, A.Or().B gives Composite(A, B, Or),
/// and a following .Or(nested) gives Composite(Composite(A, B, Or), nested, Or). Operators have no
/// precedence: A.Or().B.And().C yields (A or B) and C, so the nested overloads are needed for
/// grouping.
/// </summary>
class SystemRestrictionComposer<TDocument, TKey>(Action<Func<IRestrictionRegistration, IRestrictionRegistration>> registerByComposing)
    : IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>>, IConfigurationComplete
    where TDocument : class, IId<TKey>
{
    public ISystemRestrictionBuilderOptions<TDocument, TKey> And()
    {
        return new SystemRestrictionBuilder<TDocument, TKey>(Compose(RestrictionCombinationOperator.And));
    }

    public IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>> And(Func<ISystemRestrictionBuilderOptions<TDocument, TKey>, IConfigurationComplete> nestedRestrictionBuilder)
    {
        // The nested lambda gets its own root builder, so its whole tree becomes one operand.
        var newRestriction = new CompositionRootNodeSystemRestrictionBuilder<TDocument, TKey>().Build(nestedRestrictionBuilder);
        return ComposeUsingExisting(newRestriction, RestrictionCombinationOperator.And);
    }

    public ISystemRestrictionBuilderOptions<TDocument, TKey> Or()
    {
        return new SystemRestrictionBuilder<TDocument, TKey>(Compose(RestrictionCombinationOperator.Or));
    }

    public IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>> Or(Func<ISystemRestrictionBuilderOptions<TDocument, TKey>, IConfigurationComplete> nestedRestrictionBuilder)
    {
        var newRestriction = new CompositionRootNodeSystemRestrictionBuilder<TDocument, TKey>().Build(nestedRestrictionBuilder);
        return ComposeUsingExisting(newRestriction, RestrictionCombinationOperator.Or);
    }

    IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>> ComposeUsingExisting(IRestrictionRegistration newRestriction, RestrictionCombinationOperator restrictionCombinationOperator)
    {
        registerByComposing(existingRegistration => new CompositeSystemRegistration<TDocument>(existingRegistration, newRestriction, restrictionCombinationOperator));
        return this;
    }

    /// <summary>
    /// Returns the callback passed to SystemRestrictionBuilder. When the next restriction is added,
    /// the callback combines it with the existing registration using the operator chosen here, then
    /// returns this composer so chaining can continue.
    /// </summary>
    Func<IRestrictionRegistration, IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>>> Compose(RestrictionCombinationOperator operatorToUse)
    {
        return newRestriction =>
        {
            registerByComposing(existingRegistration => new CompositeSystemRegistration<TDocument>(existingRegistration, newRestriction, operatorToUse));
            return this;
        };
    }
}

/// <summary>
/// Used after a parameterless And() or Or(); it only creates the next registration and passes it to
/// the pending combine callback.
/// </summary>
class SystemRestrictionBuilder<TDocument, TKey>(Func<IRestrictionRegistration, IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>>> register)
    : ISystemRestrictionBuilderOptions<TDocument, TKey>
    where TDocument : class, IId<TKey>
{
    public IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>> AddConventionalRestriction(Func<IConventionalRestrictionView, IConventionalRestrictionComplete> conventions)
    {
        var conventionsForType = new ConventionBuilder().Build(conventions);
        return register(new ConventionalSystemRestrictionRegistration<TDocument, TKey>(conventionsForType));
    }

    public IRestrictionComposer<ISystemRestrictionBuilderOptions<TDocument, TKey>> AddCustomRestriction<TRestriction>() where TRestriction : IRestriction<TDocument, ISystemPartitionPrincipal>
    {
        return register(new SystemDocumentRestrictionRegistration<TRestriction, TDocument>());
    }
}

class ConventionalSystemRestrictionRegistration<TDocument, TKey> : IRestrictionRegistration
{
    readonly Conventions conventions;

    public ConventionalSystemRestrictionRegistration(Conventions conventions)
    {
        this.conventions = conventions;
        // Every concrete permission is checked here, so a permission that cannot apply at system
        // level fails when the definition is built rather than during an access check.
        conventions.AllConcretePermissions().ForEach(ValidatePermissionIsSystemScopeable);
    }

    public IRegistrationBuilder<object, IConcreteActivatorData, SingleRegistrationStyle> Register(ContainerBuilder builder)
    {
        // Autofac builds the convention-based restriction type, and OnActivating passes the
        // conventions to each new instance.
        return builder.RegisterType(RestrictionType).OnActivating(handler => Initialize(handler.Instance));
    }

    /// <summary>
    /// Closes SystemPartitionConventionBasedRestriction over this document and key type, for
    /// example ApiKey and string.
    /// </summary>
    Type RestrictionType => typeof(SystemPartitionConventionBasedRestriction<,>).MakeGenericType(typeof(TDocument), typeof(TKey));

    static void ValidatePermissionIsSystemScopeable(Permission permission)
    {
        if (!permission.CanApplyAtSystemLevel()) throw new Exception($"Attempted to configure a restriction for a system scoped document ({typeof(TDocument).FullName}) to use the non-system permission {permission:G}");
    }

    void Initialize(object restriction)
    {
        // Any activated object that does not implement the conventional restriction interface
        // causes an ArgumentException.
        if (restriction is IConventionalSystemCustomRestriction conventionalCustomRestriction)
            conventionalCustomRestriction.ConfigurePermissions(conventions);
        else throw new ArgumentException($"Expected a {nameof(IConventionalSystemCustomRestriction)} during restriction initialization, but received a {restriction.GetType()}", nameof(restriction));
    }
}

/// <summary>
/// Registers the custom restriction type itself with the container, with no activation hook.
/// </summary>
public class SystemDocumentRestrictionRegistration<TRestriction, TModel> : IRestrictionRegistration where TRestriction : IRestriction<TModel, ISystemPartitionPrincipal> where TModel : class
{
    public IRegistrationBuilder<object, IConcreteActivatorData, SingleRegistrationStyle> Register(ContainerBuilder builder)
    {
        return builder.RegisterType(typeof(TRestriction));
    }
}
