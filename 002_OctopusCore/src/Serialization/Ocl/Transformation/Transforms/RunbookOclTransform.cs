/*
 * Converts a project's runbook to and from OCL. Writing checks the length of the slug held in the
 * runbook's Git ID, then serializes. Reading requires a project Git context, takes the slug from
 * the lowercased file name and checks its length before deserializing. It then sets space,
 * identifier, slug, runbook process ID and project, and rebuilds the tags against the new
 * identifier.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.RunbookTags;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class RunbookOclTransform : IOclTransform<Runbook>
{
    readonly IOclSerializer oclSerializer;

    public RunbookOclTransform(IOclSerializer oclSerializer)
    {
        this.oclSerializer = oclSerializer;
    }

    public async Task<string> TransformToOcl(Runbook model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // The cast throws InvalidCastException if the model's ID is not a RunbookGitId.
        RunbookSlugValidator.EnsureSlugDoesNotExceedMaximumLength(((RunbookGitId)model.Id).Slug);

        return oclSerializer.Serialize(model);
    }

    public async Task<Runbook> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (context is not ProjectGitDocumentContext projectContext)
        {
            throw new DomainException("Project variables must belong to a project.");
        }

        var slug = fileInfo.BareName.ToLower();
        RunbookSlugValidator.EnsureSlugDoesNotExceedMaximumLength(slug);

        var runbook = oclSerializer.Deserialize<Runbook>(ocl);
        runbook.ChangeSpaceId(projectContext.SpaceId);
        // Tag IDs are read from the deserialized runbook. The RunbookTag objects are rebuilt after
        // SetId, so each one refers to the Git-based ID. When there are no tags, the deserialized
        // tags are left as they are.
        var tagIds = runbook.GetTagIds().ToArray();

        runbook.SetId(new RunbookGitId(projectContext.ProjectId, gitRef, slug));
        runbook.ChangeSlug(slug);
        runbook.ChangeRunbookProcessId(slug);
        runbook.ChangeProjectId(projectContext.ProjectId);

        if (tagIds.Any())
        {
            var runbookTags = tagIds.Select(tagId => new RunbookTag(runbook.Id, tagId)).ToArray();

            runbook.ChangeTags(runbookTags);
        }

        // OCL serializing would cause the top ConnectivityPolicy to be empty rather than null, which causes
        // serialization tests to fail. Setting it to null here to fix that.
        if (runbook.ConnectivityPolicy is null)
        {
            runbook.ChangeConnectivityPolicy(null);
        }

        return runbook;
    }
}
