/*
 * Base registration pairing a scope name and description with the model type TModel; subclasses
 * add the expression that selects the scoped property.
 */
using System;

namespace Octopus.Core.Security.Restrictions
{
    public class ScopePropertyRegistration<TModel>
    {
        public ScopePropertyRegistration(string scope, string description)
        {
            Scope = scope;
            Description = description;
        }

        public Type ModelType => typeof(TModel);
        public string Scope { get; }
        public string Description { get; }
    }
}
