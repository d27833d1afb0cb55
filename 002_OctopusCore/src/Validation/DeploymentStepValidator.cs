/*
 * Validates a deployment step with FluentValidation rules, which are registered once when the
 * validator is built. Each action in the step is passed to the injected action validator. The
 * step's own properties are then checked under several conditions. Target tags become required
 * when an action's type or settings mean it runs on deployment targets. A variable run condition
 * needs an expression. Step-package actions also constrain when packages are acquired and whether
 * target tags are required, which the step package registry decides.
 */
using System;
using System.Linq;
using System.Threading;
using FluentValidation;
using FluentValidation.Resources;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.Variables.Special;

namespace Octopus.Core.Validation
{
    public class DeploymentStepValidator : AbstractValidator<DeploymentStep>
    {
        /// <summary>
        /// Applied to every item in Actions by the RuleForEach below.
        /// </summary>
        readonly IValidator<DeploymentAction> deploymentActionValidator;
        /// <summary>
        /// Looked up each time the step-package condition is evaluated, not once at construction.
        /// </summary>
        readonly IStepPackageRegistry stepPackageRegistry;

        public DeploymentStepValidator(IValidator<DeploymentAction> deploymentActionValidator, IStepPackageRegistry stepPackageRegistry)
        {
            this.deploymentActionValidator = deploymentActionValidator;
            this.stepPackageRegistry = stepPackageRegistry;

            // Rules are registered only here. Both fields must be assigned first, because the
            // rules take the action validator instance and capture the registry in a lambda.
            AddRules();
        }

        void AddRules()
        {
            // An empty Actions collection fails with a message that names the step.
            RuleFor(p => p.Actions)
                .NotEmpty()
                .WithMessage(p => $"The step {p.Name} does not have any actions.");

            RuleForEach(p => p.Actions)
                .SetValidator(deploymentActionValidator);

            // Target tags are required in three cases. The first is any action whose type is
            // listed in ActionsRequiringTargetRole. The second is an "Octopus.AzureWebApp" action
            // with no Azure account id property. The third is a Service Fabric action with no
            // connection endpoint property.
            When(p => p.Actions.Any(a => ActionsRequiringTargetRole.Contains(a.ActionType))
                      || p.Actions.Any(a => ActionsRequiringTargetRoleIfAccountPropertyIsMissing.Contains(a.ActionType) && !a.Properties.ContainsKey(SpecialVariables.Action.Azure.AccountId))
                      || (p.Actions.Any(a => ActionsRequiringTargetRoleIfConnectionEndpointPropertyMissing.Contains(a.ActionType) && !a.Properties.ContainsKey(SpecialVariables.Action.ServiceFabric.ConnectionEndpoint))),
                    () =>
                    {
                        RuleFor(p => p.Properties)
                            .MustHaveProperty(SpecialVariables.Action.TargetRoles,
                                step => $"Please select one or more target tags that '{step.Name}' step will apply to.");
                    });

            // Checks only Script actions. One runs on targets unless its RunOnServer property
            // exists and equals "True", ignoring case. For example, a missing property or "false"
            // makes target tags required, while "TRUE" does not.
            When(p => p.Actions
                    .Where(a => a.ActionType == SpecialVariables.Action.Script.ActionTypeName)
                    .Any(a => !(a.Properties.TryGetValue(SpecialVariables.Action.RunOnServer, out var runOnServer)
                                && runOnServer.Value.Equals(true.ToString(), StringComparison.OrdinalIgnoreCase))), () =>
            {
                RuleFor(p => p.Properties)
                    .MustHaveProperty(SpecialVariables.Action.TargetRoles,
                        step => $"Please select one or more target tags that '{step.Name}' step will apply to.");
            });

            // A step with a Variable run condition must have a ConditionVariableExpression
            // property.
            When(p => p.Condition == DeploymentStepCondition.Variable, () =>
            {
                RuleFor(p => p.Properties)
                    .MustHaveProperty(SpecialVariables.Step.ConditionVariableExpression, "Please add a variable expression for your variable run condition.");
            });

            // Only the property whose key is TargetRoles is checked, and its value must not
            // contain pipe characters. The display name sets how the value is named in the error
            // message.
            RuleForEach(p => p.Properties)
                .Where(p => p.Key == SpecialVariables.Action.TargetRoles)
                .ChildRules(p => p
                    .RuleFor(pair => pair.Value.Value)
                    .Configure(rule =>
                    {
                        rule.SetDisplayName("Target Role");
                    })
                    .MustNotContainPipeCharacters());

            // Each step-package action is resolved through the registry synchronously, blocking on
            // the async call. Single() throws unless exactly one result comes back. A null
            // StepPackage counts as not requiring target tags.
            When(p => p.Actions.Any(action => action.IsFromStepPackage() && stepPackageRegistry.GetStepPackages(new[] { StepPackageIdentifier.Create(action.StepPackageId, action.StepPackageVersion) }, CancellationToken.None).GetAwaiter().GetResult().Single().StepPackage?.RequiresTargetRole == true), () =>
            {
                RuleFor(p => p.Properties)
                    .MustHaveProperty(SpecialVariables.Action.TargetRoles,
                        step => $"Please select one or more target tags that '{step.Name}' step will execute on.");
            });
            
            // Applies only when the step has at least one step-package action. Any requirement
            // other than AfterPackageAcquisition then fails.
            RuleFor(p => p.PackageRequirement)
                .Must(requirement => requirement == DeploymentStepPackageRequirement.AfterPackageAcquisition)
                .When(step => step.Actions.Any(action => action.IsFromStepPackage()))
                .WithMessage("This step can only run after package acquisition has been completed. The only supported option is 'After package acquisition'.");
            
            // Validated on the whole step, because the check depends on which actions it contains.
            RuleFor(p => p)
                .MustNotHaveArgoCDActionAsChildAction("Argo CD related Actions can not be a child step.");
            
            // Also validated on the whole step, because it depends on the order of the child
            // actions.
            RuleFor(p => p)
                .MustNotHaveManualInterventionInInvalidPosition("Manual intervention actions in steps without target tags must be the final child in the group.");
        }

        
        /// <summary>
        /// Action types that always require target tags, whatever their properties.
        /// </summary>
        static readonly string[] ActionsRequiringTargetRole = {
            SpecialVariables.Action.Package.ActionTypeName,
            SpecialVariables.Action.HealthCheck.ActionTypeName,
            SpecialVariables.Action.Iis.ActionTypeName,
            SpecialVariables.Action.WindowsService.ActionTypeName,
            SpecialVariables.Action.Certificate.ActionTypeName,
            SpecialVariables.Action.Tomcat.DeployActionTypeName,
            SpecialVariables.Action.Tomcat.StateActionTypeName,
            SpecialVariables.Action.WildFly.DeployActionTypeName,
            SpecialVariables.Action.WildFly.StateActionTypeName,
            SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName,
            SpecialVariables.Action.WildFly.CertificateActionTypeName,
            SpecialVariables.Action.JavaKeystore.CertificateActionTypeName,
            "Octopus.AzureAppService",
            SpecialVariables.Action.Kubernetes.DeployContainersActionTypeName,
            SpecialVariables.Action.Kubernetes.DeployRawYamlActionTypeName,
            SpecialVariables.Action.Kubernetes.HelmChartUpgradeActionTypeName,
            SpecialVariables.Action.Kubernetes.DeployWithKustomizeActionTypeName,
            SpecialVariables.Action.Kubernetes.RunKubectlScriptActionTypeName,
            SpecialVariables.Action.Kubernetes.DeployConfigMapActionTypeName,
            SpecialVariables.Action.Kubernetes.DeployServiceActionTypeName,
            SpecialVariables.Action.Kubernetes.DeployIngressActionTypeName,
            SpecialVariables.Action.Kubernetes.DeploySecretActionTypeName,
            SpecialVariables.Action.Docker.ActionTypeNameForRun,
            SpecialVariables.Action.Docker.ActionTypeNameForStop,
            SpecialVariables.Action.Docker.ActionTypeNameForNetwork,
            SpecialVariables.Action.JavaArchive.DeployActionTypeName,
            SpecialVariables.Action.Nginx.ActionTypeName,
            SpecialVariables.Action.Package.TransferPackageActionTypeName,
            SpecialVariables.Action.Vhd.ActionTypeName
        };

        /// <summary>
        /// Require target tags only when the Azure account id property is absent.
        /// </summary>
        static readonly string[] ActionsRequiringTargetRoleIfAccountPropertyIsMissing = {
            "Octopus.AzureWebApp"
        };
        
        /// <summary>
        /// Require target tags only when the Service Fabric connection endpoint property is absent.
        /// </summary>
        static readonly string[] ActionsRequiringTargetRoleIfConnectionEndpointPropertyMissing = {
            "Octopus.AzureServiceFabricApp",
            "Octopus.AzureServiceFabricPowerShell"
        };

        /// <summary>
        /// Gives a step validator when called with a string type name.
        /// </summary>
        public delegate IValidator<DeploymentStep> Factory(string stepsTypeName);
    }
}
