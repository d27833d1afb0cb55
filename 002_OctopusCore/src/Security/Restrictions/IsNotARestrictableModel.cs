/*
 * Base for marking a persisted model type as unrestricted; ModelType reports its generic argument.
 */
using System;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions
{
    public abstract class IsNotARestrictableModel<TModel> : IIsNotARestrictableModel, IRestrictionDefinition where TModel : ICanBePersisted
    {
        public Type ModelType => typeof(TModel);
    }
}
