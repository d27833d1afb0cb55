/*
 * Converts Kustomize actions in the deployment process OCL to the built-in Kubernetes Kustomize
 * action shape. Execute walks every action block inside every step block and passes each one to
 * ModifyActionBlock. Actions whose action_type is "kustomize" get the new action type. They also
 * lose step_package_version, and their package and git dependency blocks lose the input reference
 * id. Their inputs block is replaced by a properties attribute built from it. The same document is
 * changed in place and returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Variables.Special;
using Serilog;

namespace Octopus.Core.Git.Schema.Migrations;

public class Migration0007KustomizeMigrate : ModifyStep<DeploymentProcess, DeploymentProcessIdentifier>
{
    private readonly ILogger logger;

    public Migration0007KustomizeMigrate(ILogger logger) : base("deployment_process.ocl")
    {
        this.logger = logger;
    }

    protected override async Task<OclDocument> Execute(MigrationContext context, OclDocument processDocument, CancellationToken cancellationToken)
    {
        // All the work is synchronous; awaiting a completed task lets the override keep its async
        // signature.
        await Task.CompletedTask;
        foreach (var element in processDocument)
        {
            if ((element is not OclBlock step) || (step.Name != "step")) continue;

            foreach (var stepElement in step)
            {
                if ((stepElement is not OclBlock action) || (action.Name != "action")) continue;

                ModifyActionBlock(action);
            }
        }

        return processDocument;
    }

    private void ModifyActionBlock(OclBlock actionBlock)
    {
        // We only want to change actions with action_type "kustomize"
        if (!actionBlock.Where(element => element is OclAttribute { Name: "action_type", Value: "kustomize" }).Any())
            return;
        
        // The action is logged before any change, so the log shows its original shape.
        logger.Information("Migrating Kustomize action: {ActionOcl}", actionBlock);
        
        // The loop iterates over a snapshot because it removes and adds elements on the same
        // block; attributes added during the loop are not visited again.
        foreach (var element in actionBlock.ToList())
        {
            if ((element is OclAttribute actionTypeAttribute) &&
                (actionTypeAttribute.Name == "action_type") &&
                (actionTypeAttribute.Value is string s) &&
                (s == "kustomize"))
            {
                actionBlock.Remove(actionTypeAttribute);
                // Removing and re-adding moves action_type to the end of the block.
                actionBlock.Add(new OclAttribute("action_type", "Octopus.Kubernetes.Kustomize"));
            }
            else if ((element is OclAttribute technologyPackageVersionAttribute) &&
                     (technologyPackageVersionAttribute.Name == "step_package_version"))
            {
                actionBlock.Remove(technologyPackageVersionAttribute);
            }
            else if ((element is OclBlock stepRepeatParentPackage) &&
                     (stepRepeatParentPackage.Name is "git_dependencies" or "packages"))
            {
                TryRemoveStepPackageInputReferenceId(stepRepeatParentPackage);
            }
            else if ((element is OclBlock inputs) &&
                     (inputs.Name == "inputs"))
            {
                // Inputs are read into properties before the block is removed, since the mapping
                // needs its contents.
                var properties = MapActionInputsToProperties(inputs);
                actionBlock.Remove(inputs);
                actionBlock.Add(new OclAttribute("properties", properties));
            }
        }
    }

    private static void TryRemoveStepPackageInputReferenceId(OclBlock block)
    {
        var blockAttribute =
                block.SingleOrDefault(element => element is OclAttribute { Name: "step_package_inputs_reference_id" });
        
        if (blockAttribute != null)
        {
            block.Remove((OclAttribute)blockAttribute);
        }
    }

    private static Dictionary<string, object?> MapActionInputsToProperties(OclBlock inputsBlock)
    {
        // ScriptSource is always set to "GitRepository", even when the inputs block is empty.
        var properties = new Dictionary<string, object?>
        {
            { SpecialVariables.Action.Script.ScriptSource, "GitRepository" }
        };

        foreach (var input in inputsBlock)
        {
            if ((input is OclAttribute overlayPathAttribute) &&
                (overlayPathAttribute.Name == "overlayPath") &&
                (overlayPathAttribute.Value != null))
            {
                // Dictionary.Add throws on a repeated key, so a second overlayPath, gitSource or
                // status setting in one inputs block fails the migration.
                properties.Add("Octopus.Action.Kubernetes.Kustomize.OverlayPath", overlayPathAttribute.Value);
            }
            else if ((input is OclBlock gitSource) &&
                     (gitSource.Name == "gitSource"))
            {
                // Only a type attribute equal to "project" gives "Project"; any other type, or
                // none, gives "External".
                if (gitSource.Where(element => element is OclAttribute { Name: "type", Value: "project" }).Any())
                {
                    properties.Add(SpecialVariables.Action.GitRepository.Source, "Project");
                }
                else
                {
                    properties.Add(SpecialVariables.Action.GitRepository.Source, "External");
                }
            }
            else if ((input is OclBlock kubernetesObjectStatus) &&
                     (kubernetesObjectStatus.Name == "kubernetesObjectStatus"))
            {
                foreach (var resource in kubernetesObjectStatus)
                {
                    // Status settings with null values are skipped, so they add no property.
                    if ((resource is OclAttribute enabledAttribute) &&
                        (enabledAttribute.Name == "enabled") &&
                        (enabledAttribute.Value != null))
                    {
                        properties.Add("Octopus.Action.Kubernetes.ResourceStatusCheck", enabledAttribute.Value);
                    }
                    else if ((resource is OclAttribute timeoutAttribute) &&
                             (timeoutAttribute.Name == "timeout") &&
                             (timeoutAttribute.Value != null))
                    {
                        properties.Add("Octopus.Action.Kubernetes.DeploymentTimeout", timeoutAttribute.Value);
                    }
                    else if ((resource is OclAttribute waitForJobAttribute) &&
                             (waitForJobAttribute.Name == "waitForJobs") &&
                             (waitForJobAttribute.Value != null))
                    {
                        properties.Add("Octopus.Action.Kubernetes.WaitForJobs", waitForJobAttribute.Value);
                    }
                }
            }
            else if (input is OclBlock substituteInFiles &&
                     substituteInFiles.Name == "substituteFiles")
            {
                // The targets are copied only when filesToTarget is the block's single element and
                // has a value; SingleOrDefault throws if the block has more than one element.
                if (substituteInFiles.SingleOrDefault() is OclAttribute { Name: "filesToTarget", Value: not null } targets)
                {
                    properties.Add(Octopus.Variables.KnownVariables.Action.SubstituteInFiles.Targets, targets.Value);
                }
            }
        }

        return properties;
    }
}
