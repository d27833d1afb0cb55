/*
 * Converts a project's variables to and from OCL, and writing serializes them unchanged. Reading
 * throws DomainException unless the context is a project Git context. It gives each declaration a
 * unique name-based ID and sets space, owner and a Git-based identifier from the project context.
 * Finally it calls Unfreeze and ClearVersion on the set.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Variables;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class ProjectVariablesOclTransform : IOclTransform<ProjectVariables>
{
    readonly IOclSerializer oclSerializer;

    public ProjectVariablesOclTransform(IOclSerializer oclSerializer)
    {
        this.oclSerializer = oclSerializer;
    }

    public async Task<string> TransformToOcl(ProjectVariables model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        return oclSerializer.Serialize(model);
    }

    public async Task<ProjectVariables> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (context is not ProjectGitDocumentContext projectContext)
        {
            throw new DomainException("Project variables must belong to a project.");
        }

        var variableSet = oclSerializer.Deserialize<ProjectVariables>(ocl);
        // Declarations sharing a name get distinct IDs, for example "foo-1", then "foo-2".
        var slugGenerator = new UniqueSlugGenerator();
        // IDs are assigned in document order by a generator created for this call alone, so the
        // suffixes restart at 1 for every file read.
        foreach (var declaration in variableSet.Variables)
        {
            declaration.SetId(slugGenerator.GetUniqueSlug(declaration.Name));
        }

        variableSet.ChangeSpaceId(projectContext.SpaceId);
        variableSet.ChangeOwnerId(projectContext.ProjectId.Value);
        variableSet.Id = new VariableSetGitId(projectContext.ProjectId, gitRef);
        variableSet.Unfreeze();
        variableSet.ClearVersion();

        return variableSet;
    }
}

/// <summary>
/// Produces IDs that are unique only within one instance, since all of its state lives in
/// slugIndex. Two separate instances return the same ID for the same name.
/// </summary>
public class UniqueSlugGenerator
{
    /// <summary>
    /// Maps each base slug to the last suffix returned for it.
    /// </summary>
    readonly Dictionary<string, int> slugIndex = new();

    public string GetUniqueSlug(string name)
    {
        // The counter is keyed by the generated slug, so two names that produce the same slug share
        // one counter.
        var baseSlug = Shared.Util.SlugGenerator.GenerateSlug(name, _ => false);

        var nextIndex = 1;
        if (slugIndex.ContainsKey(baseSlug))
        {
            // The pre-increment stores the new value before returning it. A third call with the
            // same base slug finds 2 stored and returns suffix 3.
            nextIndex = ++slugIndex[baseSlug];
        }
        else
        {
            slugIndex[baseSlug] = nextIndex;
        }

        // The first occurrence gets suffix 1 and each repeat increments it: "a-1", "a-2".
        return $"{baseSlug}-{nextIndex}";
    }
}
