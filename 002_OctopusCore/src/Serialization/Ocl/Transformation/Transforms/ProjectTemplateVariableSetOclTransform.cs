/*
 * Converts a project template's variable set to and from OCL, and allows only the Action scope on
 * declarations. Writing checks every declaration's scope and then serializes. Reading requires a
 * project template Git context and gives each declaration a name-based ID from a fresh
 * UniqueSlugGenerator. It then checks each scope and stamps the identifier and template slug from
 * the context.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class ProjectTemplateVariableSetOclTransform : IOclTransform<ProjectTemplateVariableSet>
{
    readonly IOclSerializer oclSerializer;

    public ProjectTemplateVariableSetOclTransform(IOclSerializer oclSerializer)
    {
        this.oclSerializer = oclSerializer;
    }

    public async Task<string> TransformToOcl(ProjectTemplateVariableSet model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        foreach (var declaration in model.Variables)
        {
            ValidateVariableDeclarationScope(declaration);
        }

        return oclSerializer.Serialize(model);
    }

    public async Task<ProjectTemplateVariableSet> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (context is not ProjectTemplateGitDocumentContext projectTemplateContext)
        {
            throw new DomainException("Templated variables must belong to a project template");
        }

        var variableSet = oclSerializer.Deserialize<ProjectTemplateVariableSet>(ocl);
        // A new generator for each call restarts the suffixes at 1 for every document. IDs follow
        // declaration order, so reordering two declarations that share a name swaps their IDs.
        var slugGenerator = new UniqueSlugGenerator();
        foreach (var declaration in variableSet.Variables)
        {
            declaration.SetId(slugGenerator.GetUniqueSlug(declaration.Name));
            ValidateVariableDeclarationScope(declaration);
        }

        variableSet.Id = new ProjectTemplateVariableSetGitId(projectTemplateContext.ProjectTemplateSlug, gitRef);
        variableSet.ChangeProjectTemplateSlug(projectTemplateContext.ProjectTemplateSlug);

        return variableSet;
    }

    static void ValidateVariableDeclarationScope(VariableDeclaration declaration)
    {
        // A declaration with no scope passes, because Any is false on an empty key set. A single
        // disallowed scope field on any declaration makes the whole read or write throw.
        var hasUnsupportedScope = declaration.Scope.Keys.Any(field => field != ScopeField.Action);
        if (hasUnsupportedScope)
        {
            throw new DomainException(
                $"Project template variable '{declaration.Name}' has unsupported scopes. Only the {nameof(ScopeField.Action)} scope is supported for project template variables.");
        }
    }
}
