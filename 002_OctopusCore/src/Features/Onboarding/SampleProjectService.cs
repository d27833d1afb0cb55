/*
 * Supplies sample-project data. It finds the next free sample project name from the names already
 * stored, and it builds the variable set for a new sample project from a list of environments.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Variables;

namespace Octopus.Core.Features.Onboarding
{
    public class SampleProjectService
    {
        const string SampleProjectName = "Sample Project";

        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public SampleProjectService(IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            this.projectDocumentStore = projectDocumentStore;
        }

        /// <summary>
        /// Returns the base name when no matching project exists; otherwise it returns the highest
        /// numeric suffix plus one. Example: with 'Sample Project' and 'Sample Project (2)' stored,
        /// the maximum is 2, so 'Sample Project (3)' is returned; with only 'Sample Project'
        /// stored, no suffix parses and the result is 'Sample Project (1)'.
        /// </summary>
        public async Task<string> GetNextSampleProjectName(CancellationToken cancellationToken)
        {
            var sampleProjects = await projectDocumentStore.Query().Where(x =>
                x.Name == SampleProjectName || (x.Name.StartsWith($"{SampleProjectName} (") && x.Name.EndsWith(")"))).ToListAsync(cancellationToken);
            var nextProjectNameSuffix = 1;

            if (!sampleProjects.Any())
            {
                return SampleProjectName;
            }

            // Removing the prefix and every ')' leaves the suffix text; a non-numeric suffix such
            // as '(copy)' fails TryParse and is ignored.
            var numbersInSampleProjects = sampleProjects
                .Where(x => !x.Name.Equals(SampleProjectName))
                .Select(x => x.Name.Replace($"{SampleProjectName} (", "").Replace(")", ""))
                .Where(x => int.TryParse(x, out _))
                .Select(int.Parse)
                .ToList();

            if (numbersInSampleProjects.Count > 0)
            {
                nextProjectNameSuffix = numbersInSampleProjects.Max() + 1;
            }

            return $"{SampleProjectName} ({nextProjectNameSuffix})";
        }

        public List<VariableResource> GetProjectVariables(IReadOnlyList<EnvironmentResource> environments)
        {
            // Each environment gets its own GreetingMessage value, scoped to that environment's
            // id, and only the first one carries the explanatory description. An empty environment
            // list adds no scoped variables.
            var scopedVariables = environments
                .Select((env, index) =>
                {
                    var variable = GetStringVariable("GreetingMessage",
                        $"Hello, {env.Name}!",
                        index == 0 ? "The value of this variable is dependent on the environment you're deploying to. Octopus will automatically substitute this value." : null);
                    variable.Scope = new ScopeSpecification(ScopeField.Environment, new ScopeValue(env.Id));
                    return variable;
                })
                .ToList();

            var unscopedVariables = new List<VariableResource>
            {
                GetStringVariable("AppVersion", "v#{Octopus.Release.Number}", "Variables can also reference other system or custom variables."),
                GetStringVariable("IsSmtpConfigured", "False", "You can use variables to control whether steps will run. To get the email step working, set up SMTP in the server configuration menu, and set this value to 'True'"),
                GetStringVariable("RecipientEmailAddress", "recipient@yourdomain.com", "After you've configured SMTP, change the value of this variable to your email address to receive a notification when this project gets deployed.")
            };

            // The three unscoped variables come first, followed by the scoped ones in environment
            // order.
            unscopedVariables.AddRange(scopedVariables);

            return unscopedVariables;
        }

        /// <summary>
        /// Every variable built here is of string type, and its description defaults to null.
        /// </summary>
        static VariableResource GetStringVariable(string name, string value, string? description = null)
        {
            return new()
            {
                Name = name,
                Value = value,
                Description = description,
                Type = VariableType.String
            };
        }
    }
}
