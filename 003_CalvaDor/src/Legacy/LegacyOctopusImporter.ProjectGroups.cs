/*
 * Builds a ProjectGroup from a dynamic legacy record, carrying over its name, retention policy id
 * and environment ids. Small static accessors read names from dynamic records and slugs from
 * projects.
 */
using System;
using NuGet;
using Octopus.Client;
using Octopus.Client.Model;
using Octopus.Platform.Data;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Legacy;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Model;
using Octopus.Shared;
using Octopus.Shared.Legacy;
using Pipefish;
using Raven.Smuggler;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        private ProjectGroup MapProjectGroup(dynamic source)
        {
            var projectGroup = new ProjectGroup
            {
                Name = source.Name,
                RetentionPolicyId = Map(source.RetentionPolicyId, RetentionPolicy.KeepAllId),
            };
            // The dynamic Environments value must convert to string[], or this cast throws at
            // runtime.
            projectGroup.EnvironmentIds.ReplaceAll(MapAll((string[])source.Environments));
            return projectGroup;
        }

        /// <summary>
        /// Returns dynamic, so the name keeps whatever runtime type the record holds.
        /// </summary>
        static dynamic GetProjectGroupName(dynamic pg)
        {
            return pg.Name;
        }

        static string GetProjectSlug(Project p)
        {
            return p.Slug;
        }

        static dynamic GetProjectName(dynamic p)
        {
            return p.Name;
        }
    }
}
