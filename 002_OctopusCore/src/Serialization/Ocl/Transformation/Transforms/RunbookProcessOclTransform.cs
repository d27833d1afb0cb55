/*
 * Converts a runbook process between its OCL text and the model for a project kept in Git. Reading
 * deserializes the text and takes the lowercased bare file name as the slug, then checks the
 * slug's length. It then sets the space, ids and project from the project context before the steps
 * hydrator runs. Writing checks the slug held in the model's Git id, dehydrates the steps, then
 * serializes. Both directions reject any context that is not a project Git context.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms
{
    public class RunbookProcessOclTransform : IOclTransform<RunbookProcess>
    {
        readonly IOclSerializer oclSerializer;
        readonly IStepsHydrator stepsHydrator;

        public RunbookProcessOclTransform(IOclSerializer oclSerializer, IStepsHydrator stepsHydrator)
        {
            this.oclSerializer = oclSerializer;
            this.stepsHydrator = stepsHydrator;
        }

        public async Task<RunbookProcess> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
        {
            if (context is not ProjectGitDocumentContext projectGitContext)
            {
                throw new DomainException("Runbook processes must belong to a project.");
            }

            var model = oclSerializer.Deserialize<RunbookProcess>(ocl);
            // Lowercasing makes the slug used for both ids independent of the file name's casing,
            // e.g. a bare name Deploy gives deploy.
            var bareName = fileInfo.BareName.ToLower();
            RunbookSlugValidator.EnsureSlugDoesNotExceedMaximumLength(bareName);

            model.ChangeSpaceId(projectGitContext.SpaceId);
            model.Id = new RunbookProcessGitId(projectGitContext.ProjectId, gitRef, bareName);
            // The owner id is built from the same project, ref and slug as the process id, then
            // stored in its legacy string form.
            model.OwnerId = new RunbookGitId(projectGitContext.ProjectId, gitRef, bareName).ToLegacyStringId();
            model.ProjectId = projectGitContext.ProjectId;

            // Steps are hydrated last, on a model whose ids and project are already assigned.
            await stepsHydrator.HydrateSteps(model, projectGitContext.ProjectId, cancellationToken);

            return model;
        }

        public async Task<string> TransformToOcl(RunbookProcess model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
        {
            if (context is not ProjectGitDocumentContext projectGitContext)
            {
                throw new DomainException("Runbook processes must belong to a project.");
            }

            // The cast requires the id to be a RunbookProcessGitId; any other id type throws
            // InvalidCastException here.
            RunbookSlugValidator.EnsureSlugDoesNotExceedMaximumLength(((RunbookProcessGitId)model.Id).Slug);

            // Dehydration runs on the same model instance that is serialized next.
            await stepsHydrator.DehydrateSteps(model, projectGitContext.ProjectId, cancellationToken);

            return oclSerializer.Serialize(model);
        }
    }
}
