using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.JsonConverters;
using System;
using System.Collections.Generic;

namespace Octopus.Core.Serialization.Json;

/// <summary>
/// Chooses the concrete persistence settings from the Type property of the incoming JSON; settings
/// that give no Type are read as database settings.
/// </summary>
public class PersistenceSettingsJsonConverter : InheritedClassConverter<PersistenceSettings, PersistenceSettingsType>
{
    static readonly IDictionary<PersistenceSettingsType, Type> PersistenceSettingsTypeMappings = new Dictionary<PersistenceSettingsType, Type>
    {
        { PersistenceSettingsType.Database, typeof(DatabasePersistenceSettings) },
        { PersistenceSettingsType.VersionControlled, typeof(GitPersistenceSettings) }
    };

    protected override Type DefaultType => typeof(DatabasePersistenceSettings);
    protected override IDictionary<PersistenceSettingsType, Type> DerivedTypeMappings => PersistenceSettingsTypeMappings;
    protected override string TypeDesignatingPropertyName => nameof(PersistenceSettings.Type);
}
