/*
 * Json.NET converter for runbook process identifiers. It gives the base converter the property
 * name Type and a map from each identifier kind to its concrete record.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Model.Projects
{
    public class RunbookProcessIdentifierJsonConverter
        : InheritedClassConverter<RunbookProcessIdentifier, RunbookProcessIdentifierType>
    {
        /// <summary>
        /// Static, so the map is built once and shared by every instance of the converter.
        /// </summary>
        static readonly IDictionary<RunbookProcessIdentifierType, Type> RunbookProcessIdentifierTypeMappings =
            new Dictionary<RunbookProcessIdentifierType, Type>
            {
                { RunbookProcessIdentifierType.Database, typeof(RunbookProcessDatabaseId) },
                { RunbookProcessIdentifierType.Git, typeof(RunbookProcessGitId) }
            };

        protected override IDictionary<RunbookProcessIdentifierType, Type> DerivedTypeMappings =>
            RunbookProcessIdentifierTypeMappings;

        protected override string TypeDesignatingPropertyName => "Type";
    }
}
