/*
 * Pairs a Git dependency name with file path filters. Both are stored as given by the constructor
 * and cannot be set from outside the class.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Process;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionProjectHelmValuesDependency
{
    public string GitDependencyName { get; private set; }
    public string[] FilePathFilters { get; private set; }

    public ExecutionProjectHelmValuesDependency(string gitDependencyName, string[] filePathFilters)
    {
        GitDependencyName = gitDependencyName;
        FilePathFilters = filePathFilters;
    }
}
