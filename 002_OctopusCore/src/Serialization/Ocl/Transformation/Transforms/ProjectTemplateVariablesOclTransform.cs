/*
 * Turns project template variables into OCL text and back through the OCL serializer. Writing
 * serializes the model as is. Reading deserializes the text, gives each variable an id from its
 * name, builds the document id from the template slug and git ref, and sets the owner to that
 * slug. Identity therefore comes from the git context rather than from the text.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Variables;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms
{
    public class ProjectTemplateVariablesOclTransform : IOclTransform<ProjectTemplateVariables>
    {
        private readonly IOclSerializer oclSerializer;
        
        public ProjectTemplateVariablesOclTransform(IOclSerializer oclSerializer)
        {
            this.oclSerializer = oclSerializer;
        }
        
        public async Task<string> TransformToOcl(ProjectTemplateVariables model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
        {
            // Awaits an already completed task, so the method finishes synchronously while keeping
            // the async signature.
            await Task.CompletedTask;
            return oclSerializer.Serialize(model);
        }
        
        public async Task<ProjectTemplateVariables> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            if (context is ProjectTemplateGitDocumentContext projectTemplateGitDocumentContext)
            {
                var projectTemplateVariables = oclSerializer.Deserialize<ProjectTemplateVariables>(ocl);
                // One generator serves all variables here, so each id is drawn from the same
                // instance.
                var slugGenerator = new UniqueSlugGenerator();
                foreach(var variable in projectTemplateVariables.Variables)
                {
                    variable.SetId(slugGenerator.GetUniqueSlug(variable.Name));   
                }
                projectTemplateVariables.Id = new ProjectTemplateVariablesIdentifier(projectTemplateGitDocumentContext.ProjectTemplateSlug, gitRef);
                projectTemplateVariables.ChangeOwnerId(projectTemplateGitDocumentContext.ProjectTemplateSlug);
                return projectTemplateVariables;
            }

            // Variables read from any other kind of context are rejected.
            throw new DomainException("Templated variables must belong to a project template");
        }
    }
}
