/*
 * Adds the two server-side apply properties, each defaulting to "False", to every Kubernetes
 * action in the deployment process. Execute reloads the process file as a typed model, fills in
 * any missing keys, and serializes the model back to OCL.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Variables;


namespace Octopus.Core.Git.Schema.Migrations;

public class Migration0008AddServerSideApplyPropertiesToKubernetesStep : ModifyStep<DeploymentProcess, DeploymentProcessIdentifier>
{
    public Migration0008AddServerSideApplyPropertiesToKubernetesStep() : base("deployment_process.ocl")
    {
    }

    protected override async Task<OclDocument> Execute(MigrationContext context, OclDocument processDocument, CancellationToken cancellationToken)
    {
        // The passed document is not used; the file is loaded again as a DeploymentProcess so
        // properties can be edited through the model.
        var process = await context.LoadOclDocument<DeploymentProcess>(FileName, cancellationToken);
        FixActions(process);

        return context.OclSerializer.ToOclDocument(process);
    }
        
    private void FixActions(DeploymentProcess process)
    {
        foreach (var step in process.Steps)
        {
            foreach(var action in step.Actions) {
                AddMissingProperties(action);
            }
        }
    }

    static void AddMissingProperties(DeploymentAction action)
    {
        if (!IsKubernetesStep(action))
            return;

        // Only missing keys are added; a value that is already set, even "True", is kept.
        if (!action.Properties.ContainsKey("Octopus.Action.Kubernetes.ServerSideApply.Enabled"))
        {
            action.Properties.Add("Octopus.Action.Kubernetes.ServerSideApply.Enabled", "False");
        }

        if (!action.Properties.ContainsKey("Octopus.Action.Kubernetes.ServerSideApply.ForceConflicts"))
        {
            action.Properties.Add("Octopus.Action.Kubernetes.ServerSideApply.ForceConflicts", "False");
        }
    }

    /// <summary>
    /// ActionType is resolved at run time through dynamic. The match is exact and case-sensitive,
    /// and the list includes the Kustomize type written by migration 0007.
    /// </summary>
    static bool IsKubernetesStep(dynamic action)
    {
        List<string> kubernetesStepTypes = new List<string>() {
            "Octopus.KubernetesDeployContainers",
            "Octopus.KubernetesDeployRawYaml",
            "Octopus.KubernetesDeployService",
            "Octopus.KubernetesDeployIngress",
            "Octopus.KubernetesDeployConfigMap",
            "Octopus.KubernetesDeploySecret",
            "Octopus.Kubernetes.Kustomize"
        };

        return kubernetesStepTypes.Contains(action.ActionType);
    }
}
