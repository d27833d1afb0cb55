/*
 * Declares the base record for deployment settings ids, so that each kind must state its Type,
 * compare itself with other ids and give a legacy string form.
 */
using System;
using Octopus.Core.Persistence;

namespace Octopus.Core.Model.Projects
{
    public abstract record DeploymentSettingsIdentifier : IComparable, IPersistenceTypedId
    {
        public abstract DeploymentSettingsIdentifierType Type { get; }
        public abstract int CompareTo(object? obj);
        public abstract string ToLegacyStringId();
    }
}
