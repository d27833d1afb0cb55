/*
 * Previews a conversion of project variables to Git without writing anything. It runs the same
 * check and the same split as the conversion command, through read-only stores, and reports how
 * many variables fall on each side, treating the converter's first collection as sensitive and the
 * second as text.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Variables
{
    public class ConvertProjectVariablesToGitSummaryRequestHandler :
        IHandleRequest<ConvertProjectVariablesToGitSummaryRequest, ConvertProjectVariablesToGitSummaryResponse>
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        private readonly IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier>
            projectVariablesDocumentStore;

        private readonly IProjectVariablesConverter projectVariablesConverter;

        public ConvertProjectVariablesToGitSummaryRequestHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore, IProjectVariablesConverter projectVariablesConverter)
        {
            this.projectVariablesConverter = projectVariablesConverter;
            this.projectVariablesDocumentStore = projectVariablesDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
        }

        public async Task<ConvertProjectVariablesToGitSummaryResponse> Handle(ConvertProjectVariablesToGitSummaryRequest request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId, cancellationToken);
            // The same check the conversion command runs comes first, before any variables are
            // loaded or counted.
            projectVariablesConverter.AssertCanConvertProjectVariablesToGit(project);
            
            var existingProjectVariables =
                await projectVariablesDocumentStore.GetAsync(VariableSetDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);
            
            // Only the database variable set is read; Git-stored variables on any branch are not
            // counted. For example, 3 variables split as 1 and 2 give SensitiveVariableCount 1 and
            // TextVariableCount 2.
            var (sensitiveVariableCollection, textVariableCollection) = projectVariablesConverter.Convert(existingProjectVariables.Variables);

            return new ConvertProjectVariablesToGitSummaryResponse()
            {
                TextVariableCount = textVariableCollection.Count,
                SensitiveVariableCount = sensitiveVariableCollection.Count
            };
        }
    }
}
