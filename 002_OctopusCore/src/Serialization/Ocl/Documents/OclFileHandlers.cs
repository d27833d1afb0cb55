/*
 * Holds one injected file handler per Git-stored document type and returns the one that matches a
 * requested type. GitOclDocumentService relies on it to route every read, write and removal. A new
 * document type needs both a constructor parameter and a matching case in GetForType; without the
 * case, requests for that type throw NotSupportedException.
 */
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Data.Model;

namespace Octopus.Core.Serialization.Ocl.Documents;

public class OclFileHandlers(
    IOclFileHandler<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessFileHandler,
    IOclFileHandler<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsFileHandler,
    IOclFileHandler<ProjectVariables, VariableSetIdentifier> projectVariablesFileHandler,
    IOclFileHandler<Runbook, RunbookIdentifier> runbookFileHandler,
    IOclFileHandler<RunbookProcess, RunbookProcessIdentifier> runbookProcessFileHandler,
    IOclFileHandler<ProcessTemplate, ProcessTemplateIdentifier> processTemplateFileHandler,
    IOclFileHandler<ProcessTemplateSummary, ProcessTemplateIdentifier> processTemplateSummaryFileHandler,
    IOclFileHandler<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateFileHandler,
    IOclFileHandler<CompliancePolicy, CompliancePolicyIdentifier> compliancePolicyFileHandler,
    IOclFileHandler<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> projectTemplateVariablesFileHandler,
    IOclFileHandler<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> projectTemplateParameterSetFileHandler,
    IOclFileHandler<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessFileHandler,
    IOclFileHandler<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesFileHandler
) : IOclFileHandlers
{
    /// <summary>
    /// Only typeof(TDocument) is tested and TKey is not checked, so the cast in each case decides
    /// whether the registered handler fits the requested key type.
    /// </summary>
    public IOclFileHandler<TDocument, TKey> GetForType<TDocument, TKey>() where TDocument : class, IId<TKey>
    {
        return typeof(TDocument) switch
        {
            var t when t == typeof(DeploymentProcess) =>
                (IOclFileHandler<TDocument, TKey>)(object)deploymentProcessFileHandler,

            var t when t == typeof(DeploymentSettings) =>
                (IOclFileHandler<TDocument, TKey>)(object)deploymentSettingsFileHandler,

            var t when t == typeof(ProjectVariables) =>
                (IOclFileHandler<TDocument, TKey>)(object)projectVariablesFileHandler,

            var t when t == typeof(Runbook) =>
                (IOclFileHandler<TDocument, TKey>)(object)runbookFileHandler,

            var t when t == typeof(RunbookProcess) =>
                (IOclFileHandler<TDocument, TKey>)(object)runbookProcessFileHandler,

            var t when t == typeof(ProcessTemplate) =>
                (IOclFileHandler<TDocument, TKey>)(object)processTemplateFileHandler,

            var t when t == typeof(ProcessTemplateSummary) =>
                (IOclFileHandler<TDocument, TKey>)(object)processTemplateSummaryFileHandler,

            var t when t == typeof(ProjectTemplate) =>
                (IOclFileHandler<TDocument, TKey>)(object)projectTemplateFileHandler,

            var t when t == typeof(CompliancePolicy) =>
                (IOclFileHandler<TDocument, TKey>)(object)compliancePolicyFileHandler,

            var t when t == typeof(ProjectTemplateVariableSet) =>
                (IOclFileHandler<TDocument, TKey>)(object)projectTemplateVariablesFileHandler,

            var t when t == typeof(ProjectTemplateParameterSet) =>
                (IOclFileHandler<TDocument, TKey>)(object)projectTemplateParameterSetFileHandler,

            var t when t == typeof(ProjectTemplateDeploymentProcess) =>
                (IOclFileHandler<TDocument, TKey>)(object)projectTemplateDeploymentProcessFileHandler,

            var t when t == typeof(TemplatedProjectValues) =>
                (IOclFileHandler<TDocument, TKey>)(object)templatedProjectValuesFileHandler,
            
            _ =>
                throw new NotSupportedException($"No file manager defined for type {typeof(TDocument)}")
        };
    }
}
