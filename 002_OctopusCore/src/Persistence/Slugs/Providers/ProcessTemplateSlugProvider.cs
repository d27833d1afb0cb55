/*
 * Gives missing slugs to the steps and actions of a process template. ShouldSetSlug is true when
 * any step, or any action in any step, has a null or empty slug. SetSlug then visits the steps in
 * order and handles each step's actions right after that step.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Shared.Util;

namespace Octopus.Core.Persistence.Slugs.Providers
{
    public class ProcessTemplateSlugProvider : IDocumentSlugProvider<ProcessTemplate>
    {
        public bool ShouldSetSlug(ProcessTemplate document)
        {
            return document.Steps.Any(step => string.IsNullOrEmpty(step.Slug) || step.Actions.Any(action => string.IsNullOrEmpty(action.Slug)));
        }

        public async Task SetSlug(ProcessTemplate processTemplate, CancellationToken cancellationToken)
        {
            // Nothing here is asynchronous; this await completes at once.
            await Task.CompletedTask;

            foreach (var step in processTemplate.Steps)
            {
                if (string.IsNullOrEmpty(step.Slug))
                {
                    // Uniqueness covers only the template's steps. An existing or newly set slug
                    // on another step makes the generator choose a different one.
                    var stepName = SlugGenerator.GenerateSlug(step.Name, slug => processTemplate.Steps.Any(x => x.Slug == slug));

                    step.ChangeSlug(stepName);
                }

                foreach (var action in step.Actions)
                {
                    if (string.IsNullOrEmpty(action.Slug))
                    {
                        // For actions, the clash check covers AllActions, so two actions under
                        // different steps cannot end up with the same slug.
                        var actionName = SlugGenerator.GenerateSlug(action.Name, slug => processTemplate.AllActions.Any(x => x.Slug == slug));

                        action.ChangeSlug(actionName);
                    }
                }
            }
        }
    }
}
