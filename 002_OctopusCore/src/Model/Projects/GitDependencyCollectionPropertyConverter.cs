/*
 * Converts between the read-only dependency collection and a plain list for export. Each
 * dependency is passed through DeepClone in both directions.
 */
using System.Collections.Generic;
using Octopus.Core.Serialization.ExportModel;
using System.Linq;
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Model.Projects
{
    public class GitDependencyCollectionPropertyConverter : IExportablePropertyConverter<ReadOnlyGitDependencyCollection, List<GitDependency>>
    {
        public static ReadOnlyGitDependencyCollection Import(List<GitDependency> input)
        {
            return new GitDependencyCollection(input.Select(x => x.DeepClone())).AsReadOnly();
        }

        public static List<GitDependency> Export(ReadOnlyGitDependencyCollection input)
        {
            return input.Select(x => x.DeepClone()).ToList();
        }
    }
}
