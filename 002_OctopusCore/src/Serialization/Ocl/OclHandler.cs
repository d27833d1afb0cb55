/*
 * Converts project-related models to and from OCL text by choosing one of thirteen lazily resolved
 * transforms for each model type and delegating to it. ToOcl clones the model and passes the clone
 * to the chosen transform's TransformToOcl. FromOcl passes the OCL text, document context, Git ref
 * and file info straight to TransformFromOcl. Both methods go through TransformForType, the only
 * place types are mapped to transforms, so supporting a new model needs a constructor parameter, a
 * field and a branch there. A type with no branch fails with NotSupportedException before any
 * transform runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.Serialization.Ocl.Documents;
using Octopus.Core.Serialization.Ocl.Transformation;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl;

public class OclHandler : IOclHandler
{
    readonly ICloner cloner;
    /// <summary>
    /// Each transform is wrapped in Lazy, so it is only resolved when TransformForType first reads
    /// its Value; serving one model type does not build the other twelve.
    /// </summary>
    readonly Lazy<IOclTransform<DeploymentProcess>> deploymentProcessTransform;
    readonly Lazy<IOclTransform<DeploymentSettings>> deploymentSettingsTransform;
    readonly Lazy<IOclTransform<ProjectVariables>> projectVariablesTransform;
    readonly Lazy<IOclTransform<Runbook>> runbookTransform;
    readonly Lazy<IOclTransform<RunbookProcess>> runbookProcessTransform;
    readonly Lazy<IOclTransform<ProcessTemplate>> processTemplateTransform;
    readonly Lazy<IOclTransform<ProcessTemplateSummary>> processTemplateSummaryTransform;
    readonly Lazy<IOclTransform<ProjectTemplate>> projectTemplateTransform;
    readonly Lazy<IOclTransform<CompliancePolicy>> compliancePolicyTransform;
    readonly Lazy<IOclTransform<ProjectTemplateVariableSet>> projectTemplateVariablesTransform;
    readonly Lazy<IOclTransform<ProjectTemplateParameterSet>> projectTemplateParameterSetTransform;
    readonly Lazy<IOclTransform<ProjectTemplateDeploymentProcess>> projectTemplateDeploymentProcessTransform;
    readonly Lazy<IOclTransform<TemplatedProjectValues>> templatedProjectValuesTransform;

    public OclHandler(
        ICloner cloner,
        Lazy<IOclTransform<DeploymentProcess>> deploymentProcessTransform,
        Lazy<IOclTransform<DeploymentSettings>> deploymentSettingsTransform,
        Lazy<IOclTransform<ProjectVariables>> projectVariablesTransform,
        Lazy<IOclTransform<Runbook>> runbookTransform,
        Lazy<IOclTransform<RunbookProcess>> runbookProcessTransform,
        Lazy<IOclTransform<ProcessTemplate>> processTemplateTransform,
        Lazy<IOclTransform<ProcessTemplateSummary>> processTemplateSummaryTransform,
        Lazy<IOclTransform<ProjectTemplate>> projectTemplateTransform,
        Lazy<IOclTransform<CompliancePolicy>> compliancePolicyTransform,
        Lazy<IOclTransform<ProjectTemplateVariableSet>> projectTemplateVariableSetTransform,
        Lazy<IOclTransform<ProjectTemplateParameterSet>> projectTemplateParameterSetTransform,
        Lazy<IOclTransform<ProjectTemplateDeploymentProcess>> projectTemplateDeploymentProcessTransform,
        Lazy<IOclTransform<TemplatedProjectValues>> templatedProjectValuesTransform)
    {
        this.cloner = cloner;
        this.deploymentProcessTransform = deploymentProcessTransform;
        this.deploymentSettingsTransform = deploymentSettingsTransform;
        this.projectVariablesTransform = projectVariablesTransform;
        this.runbookTransform = runbookTransform;
        this.runbookProcessTransform = runbookProcessTransform;
        this.processTemplateTransform = processTemplateTransform;
        this.processTemplateSummaryTransform = processTemplateSummaryTransform;
        this.projectTemplateTransform = projectTemplateTransform;
        this.compliancePolicyTransform = compliancePolicyTransform;
        // The parameter and field names differ here, but the field still holds the
        // ProjectTemplateVariableSet transform returned by that type's branch in TransformForType.
        this.projectTemplateVariablesTransform = projectTemplateVariableSetTransform;
        this.projectTemplateParameterSetTransform = projectTemplateParameterSetTransform;
        this.projectTemplateDeploymentProcessTransform = projectTemplateDeploymentProcessTransform;
        this.templatedProjectValuesTransform = templatedProjectValuesTransform;
    }
    
    public async Task<string> ToOcl<T>(T model, GitDocumentContext context, OclFileInfo fileInfo,
        CancellationToken cancellationToken)
    {
        // Only the object returned by cloner.Clone is handed to the transform; the caller's model
        // reference is never passed on.
        var clonedModel = cloner.Clone(model);
        return await TransformForType<T>().TransformToOcl(clonedModel, context, fileInfo, cancellationToken);
    }

    public async Task<T> FromOcl<T>(
        string ocl,
        GitDocumentContext context,
        GitRef gitRef,
        OclFileInfo fileInfo,
        CancellationToken cancellationToken)
    {
        // Unlike ToOcl, nothing is cloned here: the string and gitRef go straight to the
        // transform, and any exception it throws reaches the caller unchanged through the await.
        return await TransformForType<T>().TransformFromOcl(ocl, context, gitRef, fileInfo, cancellationToken);
    }

    public IOclTransform<T> TransformForType<T>()
    {
        // Types are compared with ==, so only the exact type matches. A subclass of
        // DeploymentProcess, for example, falls through to the NotSupportedException, and the
        // order of the checks never changes which branch is taken.
        var type = typeof(T);

        // Each cast cannot fail, because at that point T is exactly the field's model type, which
        // makes IOclTransform<T> the same interface the field holds.
        if (type == typeof(DeploymentProcess))
            return (IOclTransform<T>)deploymentProcessTransform.Value;
        
        if (type == typeof(DeploymentSettings))
            return (IOclTransform<T>)deploymentSettingsTransform.Value;
        
        if (type == typeof(ProjectVariables))
            return (IOclTransform<T>)projectVariablesTransform.Value;
        
        if (type == typeof(Runbook))
            return (IOclTransform<T>)runbookTransform.Value;
        
        if (type == typeof(RunbookProcess))
            return (IOclTransform<T>)runbookProcessTransform.Value;
        
        if (type == typeof(ProcessTemplateSummary))
            return (IOclTransform<T>)processTemplateSummaryTransform.Value;
        
        if (type == typeof(ProcessTemplate))
            return (IOclTransform<T>)processTemplateTransform.Value;
        
        if (type == typeof(ProjectTemplate))
            return (IOclTransform<T>)projectTemplateTransform.Value;
        
        if (type == typeof(CompliancePolicy))
            return (IOclTransform<T>)compliancePolicyTransform.Value;
        
        if (type == typeof(ProjectTemplateVariableSet))
            return (IOclTransform<T>)projectTemplateVariablesTransform.Value;
        
        if (type == typeof(ProjectTemplateParameterSet))
            return (IOclTransform<T>)projectTemplateParameterSetTransform.Value;
        
        if (type == typeof(ProjectTemplateDeploymentProcess))
            return (IOclTransform<T>)projectTemplateDeploymentProcessTransform.Value;
        
        if (type == typeof(TemplatedProjectValues))
            return (IOclTransform<T>)templatedProjectValuesTransform.Value;
        
        // Reached for any T without a branch above; for example, TransformForType<string>() throws
        // with a message naming System.String.
        throw new NotSupportedException($"No OCL to model transform defined for type {typeof(T)}");
    }
}
