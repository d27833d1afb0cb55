/*
 * Combines restrictions. And or Or returns the builder for the next condition, while the overloads
 * that take a function build a nested group and keep composing. The composer itself counts as
 * complete configuration.
 */
using System;

namespace Octopus.Core.Security.Restrictions;

public interface IRestrictionComposer<out TRestrictionBuilder> : IConfigurationComplete
{
    TRestrictionBuilder And();

    IRestrictionComposer<TRestrictionBuilder> And(Func<TRestrictionBuilder, IConfigurationComplete> nestedRestrictionBuilder);

    TRestrictionBuilder Or();

    IRestrictionComposer<TRestrictionBuilder> Or(Func<TRestrictionBuilder, IConfigurationComplete> nestedRestrictionBuilder);
}
