using System;
using System.Collections.Generic;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Onboarding;

public static class SampleProjectDeploymentProcess
{
    static (DeploymentStepResource stepResource, DeploymentActionResource action) GetBaseStepAndAction(string stepName, string actionType)
    {
        var action = new DeploymentActionResource
        {
            Id = Guid.NewGuid().ToString(),
            Name = stepName,
            ActionType = actionType,
            Condition = DeploymentActionCondition.Success,
            Container = new DeploymentActionContainerResource()
        };

        return (new DeploymentStepResource
        {
            Id = Guid.NewGuid().ToString(),
            Name = stepName,
            StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious,
            PackageRequirement = DeploymentStepPackageRequirement.LetOctopusDecide,
            Condition = DeploymentStepCondition.Success,
            Properties =
            {
                {SpecialVariables.Action.TargetRoles, SampleProjectConstants.DeploymentTargetRoleName}
            },
            Actions = { action }
        }, action);
    }

    public static List<DeploymentStepResource> GetProjectDeploymentProcessSteps(string packageFeedId)
    {
        // Step 1: Deploy package to target
        var deployPackageToTargetTuple = GetBaseStepAndAction(SampleProjectConstants.PackageStepName, SpecialVariables.Action.Package.ActionTypeName);
        var deployPackageToTargetStep = deployPackageToTargetTuple.stepResource;
        var deployPackageToTargetAction = deployPackageToTargetTuple.action;
        deployPackageToTargetAction.Notes = "Most Octopus deployments involve deploying code from a supplied `package` to one or more destination `targets`. You can deploy to many [different kinds of targets](https://docs.example/infrastructure/deployment-targets).";
        deployPackageToTargetAction.Packages = new PackageReferenceCollectionResource
        {
            new()
            {
                AcquisitionLocation = PackageAcquisitionLocationResource.Server.Value,
                PackageId = SampleProjectConstants.PackageNameBase,
                Properties = { { SpecialVariables.Action.Package.PackageSelectionMode, "immediate" } }
            }
        };

        deployPackageToTargetAction.Properties.AddRange(new List<KeyValuePair<string, PropertyValueResource>>
        {
            {new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Package.FeedId, packageFeedId)},
            {new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Package.PackageId, SampleProjectConstants.PackageNameBase)},
            {new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Package.ShouldDownloadOnTentacle, bool.FalseString)},
            {new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.EnabledFeatures, "Octopus.Features.ConfigurationVariables,Octopus.Features.ConfigurationTransforms")},
            {new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Package.AutomaticallyRunConfigurationTransformationFiles, bool.TrueString)},
            {new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Package.AutomaticallyUpdateAppSettingsAndConnectionStrings, bool.TrueString)},
        });

        // Step 2: Execute some scripted instructions
        var executeScriptTuple = GetBaseStepAndAction("Execute some scripted instructions", SpecialVariables.Action.Script.ActionTypeName);
        var executeScriptStep = executeScriptTuple.stepResource;
        var executeScriptAction = executeScriptTuple.action;
        executeScriptAction.Notes = "Handle custom processing logic with scripted instructions in one of several popular languages. You can define scripts inline or include them in a package.";
        executeScriptAction.Properties.AddRange(new KeyValuePair<string, PropertyValueResource>[]
        {
            new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.RunOnServer, "true"),
            new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Script.ScriptBody, @"<# 
Octopus supports several popular scripting languages in the dropdown above. The ""Insert Variable"" option helps you discover what variables are available.
#>

Write-Host $OctopusParameters[""GreetingMessage""]
Write-Host ""Inline scripted instructions are being executed""

<# 
You can define scripts inline like this, or extract them from a supplied package. Try using sample-script.ps1 from the sample-project package.
#>

<#
Script failures will cause the whole deployment to fail. This is useful for integrating your process with other systems (for example, checking for pre-conditions). Try uncommenting this line to cause deployments to fail.
#>

# Write-Error ""Custom script check failed"""),
            new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Script.ScriptSource, "Inline"),
            new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString())
        });

        // Step 3: Send an email
        var sendEmailTuple = GetBaseStepAndAction("Send an email", SpecialVariables.Action.Email.ActionTypeName);
        var sendEmailStep = sendEmailTuple.stepResource;
        var sendEmailAction = sendEmailTuple.action;
        sendEmailStep.Condition = DeploymentStepCondition.Variable;
        sendEmailStep.Properties.Add(SpecialVariables.Step.ConditionVariableExpression, "#{IsSmtpConfigured}");

        sendEmailAction.Notes =
            "It's often important to get notifications via email or other API integrations (like Slack) as part of your deployments. \n" +
            "To get this step working, set up SMTP in the server configuration menu and change the `IsSmtpConfigured` variable to `True`.";
        sendEmailAction.Properties.AddRange(new[]
        {
            new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Email.To, "#{RecipientEmailAddress}"),
            new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Email.Subject, "Deployment #{unless Octopus.Deployment.Error}Successful#{/unless}#{if Octopus.Deployment.Error}Failed#{/if}"),
            new KeyValuePair<string, PropertyValueResource>(SpecialVariables.Action.Email.Body,
                "Hello,\n\n" +
                "A recent deployment of #{Octopus.Project.Name} release #{Octopus.Release.Number} to the #{Octopus.Environment.Name} environment has #{unless Octopus.Deployment.Error}succeeded#{/unless}#{if Octopus.Deployment.Error}failed#{/if}."
                + "\n#{if Octopus.Deployment.Error}\n\nHere are the details of the error:\n\n#{Octopus.Deployment.ErrorDetail}\n#{/if}"
                + "\n\nView the deployment: #{Octopus.Web.ServerUri}#{Octopus.Web.DeploymentLink}\n\nHappy deployments!\nOctopus Deploy")
        });

        return new List<DeploymentStepResource>
        {
            deployPackageToTargetStep, executeScriptStep, sendEmailStep
        };
    }
}
