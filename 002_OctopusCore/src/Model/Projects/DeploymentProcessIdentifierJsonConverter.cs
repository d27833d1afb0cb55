/*
 * Gives the inherited-class JSON converter a table from each DeploymentProcessIdentifierType to
 * its concrete record, and names "Type" as the property carrying that discriminator, which matches
 * the Type property each record exposes.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Model.Projects;

public class DeploymentProcessIdentifierJsonConverter : InheritedClassConverter<DeploymentProcessIdentifier, DeploymentProcessIdentifierType>
{
    /// <summary>
    /// Holds exactly the two identifier kinds, database and Git, each paired with its record type.
    /// </summary>
    private static readonly IDictionary<DeploymentProcessIdentifierType, Type> DeploymentProcessTypeMappings = new Dictionary<DeploymentProcessIdentifierType, Type>
    {
        {DeploymentProcessIdentifierType.Database, typeof(DeploymentProcessDatabaseId)},
        {DeploymentProcessIdentifierType.Git, typeof(DeploymentProcessGitId)}
    };

    protected override IDictionary<DeploymentProcessIdentifierType, Type> DerivedTypeMappings => DeploymentProcessTypeMappings;
    protected override string TypeDesignatingPropertyName => "Type";
}
