/*
 * Gives the inherited-class converter base a two-entry table from
 * ProjectTriggerExecutionDetailType to the feed and git execution detail subclasses, so stored
 * trigger execution details are read back as the matching subtype.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class ProjectTriggerExecutionDetailConvertor : InheritedClassConverter<ProjectTriggerExecutionDetail, ProjectTriggerExecutionDetailType>
    {
        static readonly IDictionary<ProjectTriggerExecutionDetailType, Type> DetailTypes = new Dictionary<ProjectTriggerExecutionDetailType, Type>
        {
            { ProjectTriggerExecutionDetailType.FeedTrigger, typeof(FeedTriggerExecutionDetail) },
            { ProjectTriggerExecutionDetailType.GitTrigger, typeof(GitTriggerExecutionDetail) }
        };

        protected override IDictionary<ProjectTriggerExecutionDetailType, Type> DerivedTypeMappings => DetailTypes;

        /// <summary>
        /// nameof(Type) is just the string "Type", the name of the discriminating property.
        /// </summary>
        protected override string TypeDesignatingPropertyName => nameof(Type);
    }
}
