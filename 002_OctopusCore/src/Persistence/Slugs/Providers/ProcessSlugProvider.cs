/*
 * Fills in a slug on each step and action of a process that lacks one. ShouldSetSlug reports
 * whether any step or action has a null or empty slug. SetSlug walks the steps in order and
 * generates a name-based slug for each one that is missing.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Shared.Util;

namespace Octopus.Core.Persistence.Slugs.Providers
{
    public class ProcessSlugProvider<TProcess> : IDocumentSlugProvider<TProcess> where TProcess : IProcess
    {
        public bool ShouldSetSlug(TProcess document)
        {
            return document.Steps.Any(step => string.IsNullOrEmpty(step.Slug) || step.Actions.Any(action => string.IsNullOrEmpty(action.Slug)));
        }

        public async Task SetSlug(TProcess process, CancellationToken cancellationToken)
        {
            // The work is synchronous; awaiting a completed task only satisfies the async
            // signature.
            await Task.CompletedTask;
            
            foreach (var step in process.Steps)
            {
                if (string.IsNullOrEmpty(step.Slug))
                {
                    // Step slugs are checked for uniqueness only against this process's own steps.
                    // A slug set on an earlier step is seen here, because ChangeSlug runs before
                    // the next slug is generated.
                    var stepName = SlugGenerator.GenerateSlug(step.Name, slug => process.Steps.Any(x => x.Slug == slug));
                    step.ChangeSlug(stepName);
                }

                foreach (var action in step.Actions)
                {
                    if (string.IsNullOrEmpty(action.Slug))
                    {
                        // Action slugs are checked against every action in the process, through
                        // AllActions, not just this step's actions.
                        var actionName = SlugGenerator.GenerateSlug(action.Name, slug => process.AllActions.Any(x => x.Slug == slug));
                        action.ChangeSlug(actionName);
                    }
                }
            }
        }
    }
}
