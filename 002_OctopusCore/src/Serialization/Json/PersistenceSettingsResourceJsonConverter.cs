using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts;
using System;
using System.Collections.Generic;

namespace Octopus.Core.Serialization.Json;

/// <summary>
/// Chooses the concrete persistence settings resource from the Type property of the incoming JSON
/// (the values of <see cref="PersistenceSettingsType"/>); a resource that gives no Type is read as
/// database settings.
/// </summary>
public class PersistenceSettingsResourceJsonConverter : InheritedClassConverter<PersistenceSettingsResource, PersistenceSettingsType>
{
    static readonly IDictionary<PersistenceSettingsType, Type> PersistenceSettingsTypeMappings = new Dictionary<PersistenceSettingsType, Type>
    {
        { PersistenceSettingsType.Database, typeof(DatabasePersistenceSettingsResource) },
        { PersistenceSettingsType.VersionControlled, typeof(GitPersistenceSettingsResource) }
    };

    protected override Type DefaultType => typeof(DatabasePersistenceSettingsResource);
    protected override IDictionary<PersistenceSettingsType, Type> DerivedTypeMappings => PersistenceSettingsTypeMappings;
    protected override string TypeDesignatingPropertyName => "Type";
}
