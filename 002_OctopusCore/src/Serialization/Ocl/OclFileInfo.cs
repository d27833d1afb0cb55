/*
 * Normalises an OCL file name so the extension appears exactly once. For example, "process.OCL"
 * and "process" both give BareName "process" and Name "process.ocl". A null or whitespace
 * directory makes FullPath equal to Name.
 */
using Octopus.Core.Extensions;
using Octopus.Git.Repositories;

namespace Octopus.Core.Serialization.Ocl
{
    public class OclFileInfo
    {
        static string Extension = ".ocl";

        public string BareName { get; }

        public string Name { get; }
        
        public string? DirectoryName { get; }

        public string FullPath { get; }

        public OclFileInfo(string name, string? directoryName = null)
        {
            if (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^Extension.Length];
            }

            BareName = name;
            Name = name + Extension;
            DirectoryName = directoryName.NullIfNullOrWhitespace();
            FullPath = DirectoryName != null ? DirectoryName.CombineGitPath(Name) : Name;
        }
    }
}
