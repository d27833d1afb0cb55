// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
// The catalogue of well-known variable names. Each name follows the member path it is reached by
// ("SpecialVariables.Action.Package.FeedId" is "Octopus.Action.Package.FeedId") except where the
// program's own literals show another name; action type names and option values are plain strings.
// Generated from the member paths the program uses; the name-building methods are in SpecialVariables.Methods.cs.
namespace Octopus.Variables.Special
{
    public static partial class SpecialVariables
    {
        public static readonly SpecialVariable AllowInteractivePowerShell = new("Octopus.AllowInteractivePowerShell");
        public static readonly SpecialVariable BypassDeploymentMutex = new("Octopus.BypassDeploymentMutex");
        public static readonly SpecialVariable DeleteScriptsOnCleanup = new("Octopus.DeleteScriptsOnCleanup");
        public static readonly SpecialVariable EnabledFeatureToggles = new("Octopus.EnabledFeatureToggles");
        public static readonly SpecialVariable FailTargetDiscovery = new("Octopus.FailTargetDiscovery");
        public static readonly SpecialVariable FailureEncountered = new("Octopus.FailureEncountered");
        public static readonly SpecialVariable HasLatestCalamariVersion = new("Octopus.HasLatestCalamariVersion");
        public static readonly SpecialVariable HasWarnings = new("Octopus.HasWarnings");
        public static readonly SpecialVariable HealthCheckMessages = new("Octopus.HealthCheckMessages");
        public static readonly SpecialVariable PrintEvaluatedVariables = new("Octopus.PrintEvaluatedVariables");
        public static readonly SpecialVariable PrintVariables = new("Octopus.PrintVariables");
        public static readonly SpecialVariable RetentionPolicyDaysToKeep = new("Octopus.RetentionPolicyDaysToKeep");
        public static readonly SpecialVariable RetentionPolicyItemsToKeep = new("Octopus.RetentionPolicyItemsToKeep");
        public static readonly SpecialVariable RetentionPolicySet = new("Octopus.RetentionPolicySet");
        public static readonly SpecialVariable StagedPackageFullPathOnRemoteMachine = new("Octopus.StagedPackageFullPathOnRemoteMachine");
        public static readonly SpecialVariable StagedPackageHash = new("Octopus.StagedPackageHash");
        public static readonly SpecialVariable StagedPackageSize = new("Octopus.StagedPackageSize");
        public static readonly SpecialVariable SuppressDuplicateVariableWarning = new("Octopus.SuppressDuplicateVariableWarning");
        public static readonly SpecialVariable SuppressNestedScriptWarning = new("Octopus.SuppressNestedScriptWarning");
        public static readonly SpecialVariable UseGuidedFailure = new("Octopus.UseGuidedFailure");
        public static readonly SpecialVariable UseNakedScript = new("Octopus.UseNakedScript");
        public static readonly SpecialVariable UseRawScript = new("Octopus.UseRawScript");

        public static partial class Account
        {
            public static readonly SpecialVariable AccountType = new("Octopus.Account.AccountType");
            public static readonly SpecialVariable Id = new("Octopus.Account.Id");
            public static readonly SpecialVariable Name = new("Octopus.Account.Name");
            public static readonly SpecialVariable Password = new("Octopus.Account.Password");
            public static readonly SpecialVariable Token = new("Octopus.Account.Token");
            public static readonly SpecialVariable Username = new("Octopus.Account.Username");
            public static partial class OpenIdConnect
            {
                public static readonly SpecialVariable Audience = new("Octopus.Account.OpenIdConnect.Audience");
            }
        }
        public static partial class Acquire
        {
            public static readonly SpecialVariable DeltaCompressionEnabled = new("Octopus.Acquire.DeltaCompressionEnabled");
            public static readonly SpecialVariable MaxParallelism = new("Octopus.Acquire.MaxParallelism");
        }
        public static partial class Action
        {
            public static readonly SpecialVariable ConditionVariableExpression = new("Octopus.Action.ConditionVariableExpression");
            public static readonly SpecialVariable EnabledFeatures = new("Octopus.Action.EnabledFeatures");
            public static readonly SpecialVariable Id = new("Octopus.Action.Id");
            public static readonly SpecialVariable IsSkipped = new("Octopus.Action.IsSkipped");
            public static readonly SpecialVariable MaxParallelism = new("Octopus.Action.MaxParallelism");
            public static readonly SpecialVariable Name = new("Octopus.Action.Name");
            public static readonly SpecialVariable Number = new("Octopus.Action.Number");
            public static readonly SpecialVariable RunOnServer = new("Octopus.Action.RunOnServer");
            public static readonly SpecialVariable SkipDeploymentJournal = new("Octopus.Action.SkipDeploymentJournal");
            public static readonly SpecialVariable StepName = new("Octopus.Action.StepName");
            public static readonly SpecialVariable StructuredConfigurationVariablesTargets = new("Octopus.Action.StructuredConfigurationVariablesTargets");
            public static readonly SpecialVariable TargetRoles = new("Octopus.Action.TargetRoles");
            public static partial class Amazon
            {
                public static readonly SpecialVariable AccessKey = new("Octopus.Action.Amazon.AccessKey");
                public static readonly SpecialVariable SecretKey = new("Octopus.Action.Amazon.SecretKey");
            }
            public static partial class ArgoCD
            {
                public static partial class Git
                {
                    public static readonly SpecialVariable CommitMessageSummary = new("Octopus.Action.ArgoCD.Git.CommitMessageSummary");
                    public static readonly SpecialVariable CommitMethod = new("Octopus.Action.ArgoCD.Git.CommitMethod");
                }
                public static partial class Input
                {
                    public static readonly SpecialVariable TriggeringActionName = new("Octopus.Action.ArgoCD.Input.TriggeringActionName");
                }
                public static partial class Output
                {
                    public static readonly SpecialVariable GatewayIds = new("Octopus.Action.ArgoCD.Output.GatewayIds");
                    public static readonly SpecialVariable GitUris = new("Octopus.Action.ArgoCD.Output.GitUris");
                    public static readonly SpecialVariable MatchingApplicationMatchingSourceCounts = new("Octopus.Action.ArgoCD.Output.MatchingApplicationMatchingSourceCounts");
                    public static readonly SpecialVariable MatchingApplicationTotalSourceCounts = new("Octopus.Action.ArgoCD.Output.MatchingApplicationTotalSourceCounts");
                    public static readonly SpecialVariable MatchingApplications = new("Octopus.Action.ArgoCD.Output.MatchingApplications");
                    public static readonly SpecialVariable UpdatedApplicationSourceCounts = new("Octopus.Action.ArgoCD.Output.UpdatedApplicationSourceCounts");
                    public static readonly SpecialVariable UpdatedApplications = new("Octopus.Action.ArgoCD.Output.UpdatedApplications");
                    public static readonly SpecialVariable UpdatedImages = new("Octopus.Action.ArgoCD.Output.UpdatedImages");
                    public static readonly SpecialVariable VerifyArgoApplicationSyncResult = new("Octopus.Action.ArgoCD.Output.VerifyArgoApplicationSyncResult");
                }
                public static partial class PullRequest
                {
                    public static readonly SpecialVariable Create = new("Octopus.Action.ArgoCD.PullRequest.Create");
                    public static readonly SpecialVariable Environments = new("Octopus.Action.ArgoCD.PullRequest.Environments");
                    public static readonly SpecialVariable EnvironmentsTemplateParameter = new("Octopus.Action.ArgoCD.PullRequest.EnvironmentsTemplateParameter");
                }
                public static partial class StepVerification
                {
                    public static readonly SpecialVariable Method = new("Octopus.Action.ArgoCD.StepVerification.Method");
                    public static readonly SpecialVariable Timeout = new("Octopus.Action.ArgoCD.StepVerification.Timeout");
                }
                public static partial class Sync
                {
                    public static readonly SpecialVariable Environments = new("Octopus.Action.ArgoCD.Sync.Environments");
                    public static readonly SpecialVariable EnvironmentsTemplateParameter = new("Octopus.Action.ArgoCD.Sync.EnvironmentsTemplateParameter");
                    public static readonly SpecialVariable Mode = new("Octopus.Action.ArgoCD.Sync.Mode");
                }
            }
            public static partial class AutoRetry
            {
                public static readonly SpecialVariable CurrentCount = new("Octopus.Action.AutoRetry.CurrentCount");
                public static readonly SpecialVariable MaximumCount = new("Octopus.Action.AutoRetry.MaximumCount");
                public static readonly SpecialVariable MinimumBackoff = new("Octopus.Action.AutoRetry.MinimumBackoff");
            }
            public static partial class Azure
            {
                public static readonly SpecialVariable AccountId = new("Octopus.Action.Azure.AccountId");
                public const string ActionTypeNameForDeprecatedAzureStep = "Octopus.Azure";
                public static readonly SpecialVariable ClientId = new("Octopus.Action.Azure.ClientId");
                public static readonly SpecialVariable IsLegacyMode = new("Octopus.Action.Azure.IsLegacyMode");
                public static readonly SpecialVariable Password = new("Octopus.Action.Azure.Password");
                public static readonly SpecialVariable SubscriptionId = new("Octopus.Action.Azure.SubscriptionId");
                public static readonly SpecialVariable TenantId = new("Octopus.Action.Azure.TenantId");
            }
            public static partial class AzureCloudServices
            {
                public static readonly SpecialVariable CloudServiceConfigurationFileRelativePath = new("Octopus.Action.Azure.CloudServiceConfigurationFileRelativePath");
                public static readonly SpecialVariable PackageExtractionPath = new("Octopus.Action.Azure.PackageExtractionPath");
            }
            public static partial class AzureResourceGroup
            {
                public static readonly SpecialVariable ResourceGroupDeploymentMode = new("Octopus.Action.Azure.ResourceGroupDeploymentMode");
                public static readonly SpecialVariable ResourceGroupTemplate = new("Octopus.Action.Azure.ResourceGroupTemplate");
                public static readonly SpecialVariable ResourceGroupTemplateParameters = new("Octopus.Action.Azure.ResourceGroupTemplateParameters");
                public static readonly SpecialVariable TemplateSource = new("Octopus.Action.Azure.TemplateSource");
            }
            public static partial class AzureWebApp
            {
                public static readonly SpecialVariable AppOffline = new("Octopus.Action.Azure.AppOffline");
                public static readonly SpecialVariable PhysicalPath = new("Octopus.Action.Azure.PhysicalPath");
                public static readonly SpecialVariable PreserveAppData = new("Octopus.Action.Azure.PreserveAppData");
                public static readonly SpecialVariable RemoveAdditionalFiles = new("Octopus.Action.Azure.RemoveAdditionalFiles");
                public static readonly SpecialVariable UseChecksum = new("Octopus.Action.Azure.UseChecksum");
                public static readonly SpecialVariable WebAppName = new("Octopus.Action.Azure.WebAppName");
                public static readonly SpecialVariable WebAppSlot = new("Octopus.Action.Azure.DeploymentSlot");
            }
            public static partial class Certificate
            {
                public const string ActionTypeName = "Octopus.Certificate";
                public static readonly SpecialVariable CertificateVariable = new("Octopus.Action.Certificate.CertificateVariable");
                public static readonly SpecialVariable StoreLocation = new("Octopus.Action.Certificate.StoreLocation");
                public static readonly SpecialVariable StoreName = new("Octopus.Action.Certificate.StoreName");
            }
            public static partial class Container
            {
                public static readonly SpecialVariable Dockerfile = new("Octopus.Action.Container.Dockerfile");
                public static readonly SpecialVariable Feed = new("Octopus.Action.Container.Feed");
                public static readonly SpecialVariable GitUrl = new("Octopus.Action.Container.GitUrl");
                public static readonly SpecialVariable Image = new("Octopus.Action.Container.Image");
                public static readonly SpecialVariable Options = new("Octopus.Action.Container.Options");
            }
            public static partial class DeployRelease
            {
                public const string ActionTypeName = "Octopus.DeployRelease";
                public static readonly SpecialVariable DeploymentCondition = new("Octopus.Action.DeployRelease.DeploymentCondition");
                public static readonly SpecialVariable IsChildDeployment = new("Octopus.Action.DeployRelease.IsChildDeployment");
                public static readonly SpecialVariable ProjectId = new("Octopus.Action.DeployRelease.ProjectId");
                public static readonly SpecialVariable Variables = new("Octopus.Action.DeployRelease.Variables");
                public static partial class DeploymentConditionValue
                {
                    public const string Always = "Always";
                    public const string IfNewer = "IfNewer";
                    public const string IfNotCurrentVersion = "IfNotCurrentVersion";
                }
            }
            public static partial class Docker
            {
                public const string ActionTypeNameForCompose = "Octopus.DockerCompose";
                public const string ActionTypeNameForNetwork = "Octopus.DockerNetwork";
                public const string ActionTypeNameForRun = "Octopus.DockerRun";
                public const string ActionTypeNameForStop = "Octopus.DockerStop";
                public static readonly SpecialVariable AddedHost = new("Octopus.Action.Docker.AddedHost");
                public static readonly SpecialVariable Args = new("Octopus.Action.Docker.Args");
                public static readonly SpecialVariable Command = new("Octopus.Action.Docker.Command");
                public static readonly SpecialVariable DontRun = new("Octopus.Action.Docker.DontRun");
                public static readonly SpecialVariable EnvVariable = new("Octopus.Action.Docker.EnvVariable");
                public static readonly SpecialVariable NetworkAlias = new("Octopus.Action.Docker.NetworkAlias");
                public static readonly SpecialVariable NetworkContainer = new("Octopus.Action.Docker.NetworkContainer");
                public static readonly SpecialVariable NetworkCustomDriver = new("Octopus.Action.Docker.NetworkCustomDriver");
                public static readonly SpecialVariable NetworkGateway = new("Octopus.Action.Docker.NetworkGateway");
                public static readonly SpecialVariable NetworkIPRange = new("Octopus.Action.Docker.NetworkIPRange");
                public static readonly SpecialVariable NetworkName = new("Octopus.Action.Docker.NetworkName");
                public static readonly SpecialVariable NetworkSubnet = new("Octopus.Action.Docker.NetworkSubnet");
                public static readonly SpecialVariable NetworkType = new("Octopus.Action.Docker.NetworkType");
                public static readonly SpecialVariable PortAutoMap = new("Octopus.Action.Docker.PortAutoMap");
                public static readonly SpecialVariable PortMapping = new("Octopus.Action.Docker.PortMapping");
                public static readonly SpecialVariable Remove = new("Octopus.Action.Docker.Remove");
                public static readonly SpecialVariable RemoveAll = new("Octopus.Action.Docker.RemoveAll");
                public static readonly SpecialVariable RemoveByEnvironment = new("Octopus.Action.Docker.RemoveByEnvironment");
                public static readonly SpecialVariable RemoveByRelease = new("Octopus.Action.Docker.RemoveByRelease");
                public static readonly SpecialVariable RemoveByTenant = new("Octopus.Action.Docker.RemoveByTenant");
                public static readonly SpecialVariable RemoveCustomTags = new("Octopus.Action.Docker.RemoveCustomTags");
                public static readonly SpecialVariable RemoveSteps = new("Octopus.Action.Docker.RemoveSteps");
                public static readonly SpecialVariable RestartPolicy = new("Octopus.Action.Docker.RestartPolicy");
                public static readonly SpecialVariable RestartPolicyMax = new("Octopus.Action.Docker.RestartPolicyMax");
                public static readonly SpecialVariable StopTimeout = new("Octopus.Action.Docker.StopTimeout");
                public static readonly SpecialVariable VolumeBindings = new("Octopus.Action.Docker.VolumeBindings");
                public static readonly SpecialVariable VolumeDriver = new("Octopus.Action.Docker.VolumeDriver");
                public static readonly SpecialVariable VolumesFrom = new("Octopus.Action.Docker.VolumesFrom");
            }
            public static partial class Email
            {
                public const string ActionTypeName = "Octopus.Email";
                public static readonly SpecialVariable Bcc = new("Octopus.Action.Email.Bcc");
                public static readonly SpecialVariable BccTeamIds = new("Octopus.Action.Email.BccTeamIds");
                public static readonly SpecialVariable Body = new("Octopus.Action.Email.Body");
                public static readonly SpecialVariable CC = new("Octopus.Action.Email.CC");
                public static readonly SpecialVariable CCTeamIds = new("Octopus.Action.Email.CCTeamIds");
                public static readonly SpecialVariable IsHtml = new("Octopus.Action.Email.IsHtml");
                public static readonly SpecialVariable Priority = new("Octopus.Action.Email.Priority");
                public static readonly SpecialVariable Subject = new("Octopus.Action.Email.Subject");
                public static readonly SpecialVariable To = new("Octopus.Action.Email.To");
                public static readonly SpecialVariable ToTeamIds = new("Octopus.Action.Email.ToTeamIds");
            }
            public static partial class ExecutionContext
            {
                public static readonly SpecialVariable IsDynamicWorker = new("Octopus.Action.ExecutionContext.IsDynamicWorker");
                public static readonly SpecialVariable Location = new("Octopus.Action.ExecutionContext.Location");
                public static readonly SpecialVariable WorkerId = new("Octopus.Action.ExecutionContext.WorkerId");
                public static partial class ExecutionLocation
                {
                    public const string DeploymentTarget = "DeploymentTarget";
                    public const string Server = "Server";
                    public const string Worker = "Worker";
                }
            }
            public static partial class ExecutionTimeout
            {
                public static readonly SpecialVariable Minutes = new("Octopus.Action.ExecutionTimeout.Minutes");
            }
            public static partial class Ftp
            {
                public const string ActionTypeName = "Octopus.Ftp";
            }
            public static partial class Git
            {
                public static readonly SpecialVariable InputPath = new("Octopus.Action.Git.InputPath");
                public static readonly SpecialVariable Recursive = new("Octopus.Action.Git.Recursive");
            }
            public static partial class GitRepository
            {
                public static readonly SpecialVariable FilePathFilters = new("Octopus.Action.GitRepository.FilePathFilters");
                public static readonly SpecialVariable Source = new("Octopus.Action.GitRepository.Source");
            }
            public static partial class GitResource
            {
                public static readonly SpecialVariable CommitHash = new("Octopus.Action.GitResource.CommitHash");
            }
            public static partial class GitResources
            {
                public static readonly SpecialVariable GitResourceCollection = new("Octopus.Action.GitResource");
            }
            public static partial class GoogleCloud
            {
                public const string ActionTypeName = "Octopus.GoogleCloudScripting";
            }
            public static partial class HealthCheck
            {
                public const string ActionTypeName = "Octopus.HealthCheck";
                public static readonly SpecialVariable ErrorHandling = new("Octopus.Action.HealthCheck.ErrorHandling");
                public static readonly SpecialVariable IncludeMachinesInDeployment = new("Octopus.Action.HealthCheck.IncludeMachinesInDeployment");
                public static readonly SpecialVariable Type = new("Octopus.Action.HealthCheck.Type");
            }
            public static partial class Iis
            {
                public const string ActionTypeName = "Octopus.IIS";
                public static partial class DeploymentType
                {
                    public const string VirtualDirectory = "VirtualDirectory";
                    public const string WebApplication = "WebApplication";
                    public const string WebSite = "WebSite";
                }
                public static partial class VirtualDirectory
                {
                    public static readonly SpecialVariable VirtualPath = new("Octopus.Action.IISWebSite.VirtualDirectory.VirtualPath");
                    public static readonly SpecialVariable WebSiteName = new("Octopus.Action.IISWebSite.VirtualDirectory.WebSiteName");
                }
                public static partial class WebApplication
                {
                    public static readonly SpecialVariable ApplicationPoolName = new("Octopus.Action.IISWebSite.WebApplication.ApplicationPoolName");
                    public static readonly SpecialVariable VirtualPath = new("Octopus.Action.IISWebSite.WebApplication.VirtualPath");
                    public static readonly SpecialVariable WebSiteName = new("Octopus.Action.IISWebSite.WebApplication.WebSiteName");
                }
                public static partial class WebSite
                {
                    public static readonly SpecialVariable ApplicationPoolIdentityType = new("Octopus.Action.IISWebSite.ApplicationPoolIdentityType");
                    public static readonly SpecialVariable ApplicationPoolName = new("Octopus.Action.IISWebSite.ApplicationPoolName");
                    public static readonly SpecialVariable ApplicationPoolUserName = new("Octopus.Action.IISWebSite.ApplicationPoolUserName");
                    public static readonly SpecialVariable Bindings = new("Octopus.Action.IISWebSite.Bindings");
                    public static readonly SpecialVariable DeploymentType = new("Octopus.Action.IISWebSite.DeploymentType");
                    public static readonly SpecialVariable EnableAnonymousAuthentication = new("Octopus.Action.IISWebSite.EnableAnonymousAuthentication");
                    public static readonly SpecialVariable EnableBasicAuthentication = new("Octopus.Action.IISWebSite.EnableBasicAuthentication");
                    public static readonly SpecialVariable EnableWindowsAuthentication = new("Octopus.Action.IISWebSite.EnableWindowsAuthentication");
                    public static readonly SpecialVariable WebSiteName = new("Octopus.Action.IISWebSite.WebSiteName");
                }
            }
            public static partial class JavaArchive
            {
                public const string DeployActionTypeName = "Octopus.JavaArchiveDeploy";
            }
            public static partial class JavaKeystore
            {
                public const string CertificateActionTypeName = "Octopus.JavaKeystore";
                public static readonly SpecialVariable KeystoreAlias = new("Octopus.Action.JavaKeystore.KeystoreAlias");
                public static readonly SpecialVariable KeystoreFilename = new("Octopus.Action.JavaKeystore.KeystoreFilename");
                public static readonly SpecialVariable Password = new("Octopus.Action.JavaKeystore.Password");
                public static readonly SpecialVariable Variable = new("Octopus.Action.JavaKeystore.Variable");
            }
            public static partial class Kubernetes
            {
                public static readonly SpecialVariable AksClusterName = new("Octopus.Action.Kubernetes.AksClusterName");
                public static readonly SpecialVariable AksClusterResourceGroup = new("Octopus.Action.Kubernetes.AksClusterResourceGroup");
                public static readonly SpecialVariable ClientCertificate = new("Octopus.Action.Kubernetes.ClientCertificate");
                public static readonly SpecialVariable ClusterCertificate = new("Octopus.Action.Kubernetes.ClusterCertificate");
                public static readonly SpecialVariable ClusterUrl = new("Octopus.Action.Kubernetes.ClusterUrl");
                public const string DeployConfigMapActionTypeName = "Octopus.KubernetesDeployConfigMap";
                public const string DeployContainersActionTypeName = "Octopus.KubernetesDeployContainers";
                public const string DeployIngressActionTypeName = "Octopus.KubernetesDeployIngress";
                public const string DeployRawYamlActionTypeName = "Octopus.KubernetesDeployRawYaml";
                public const string DeploySecretActionTypeName = "Octopus.KubernetesDeploySecret";
                public const string DeployServiceActionTypeName = "Octopus.KubernetesDeployService";
                public const string DeployWithKustomizeActionTypeName = "Octopus.Kubernetes.Kustomize";
                public static readonly SpecialVariable EksClusterName = new("Octopus.Action.Kubernetes.EksClusterName");
                public const string HelmChartUpgradeActionTypeName = "Octopus.HelmChartUpgrade";
                public static readonly SpecialVariable Namespace = new("Octopus.Action.Kubernetes.Namespace");
                public static readonly SpecialVariable ProxyId = new("Octopus.Action.Kubernetes.ProxyId");
                public const string RunKubectlScriptActionTypeName = "Octopus.KubernetesRunScript";
                public static readonly SpecialVariable SkipTlsVerification = new("Octopus.Action.Kubernetes.SkipTlsVerification");
                public static partial class ServerSideApply
                {
                    public static readonly SpecialVariable Enabled = new("Octopus.Action.Kubernetes.ServerSideApply.Enabled");
                    public static readonly SpecialVariable ForceConflicts = new("Octopus.Action.Kubernetes.ServerSideApply.ForceConflicts");
                }
            }
            public static partial class Manual
            {
                public const string ActionTypeName = "Octopus.Manual";
                public static readonly SpecialVariable BlockConcurrentDeployments = new("Octopus.Action.Manual.BlockConcurrentDeployments");
                public static readonly SpecialVariable Instructions = new("Octopus.Action.Manual.Instructions");
                public static readonly SpecialVariable ResponsibleTeamIds = new("Octopus.Action.Manual.ResponsibleTeamIds");
                public const string ResponsibleTeamIdsSeparator = ",";
                public static partial class Output
                {
                    public static readonly SpecialVariable Approved = new("Octopus.Action.Manual.Output.Approved");
                    public static readonly SpecialVariable Notes = new("Octopus.Action.Manual.Output.Notes");
                    public static partial class ResponsibleUser
                    {
                        public static readonly SpecialVariable DisplayName = new("Octopus.Action.Manual.Output.ResponsibleUser.DisplayName");
                        public static readonly SpecialVariable EmailAddress = new("Octopus.Action.Manual.Output.ResponsibleUser.EmailAddress");
                        public static readonly SpecialVariable Id = new("Octopus.Action.Manual.Output.ResponsibleUser.Id");
                        public static readonly SpecialVariable Username = new("Octopus.Action.Manual.Output.ResponsibleUser.Username");
                    }
                }
            }
            public static partial class Nginx
            {
                public const string ActionTypeName = "Octopus.Nginx";
                public static readonly SpecialVariable Bindings = new("Octopus.Action.Nginx.Server.Bindings");
                public static readonly SpecialVariable HostName = new("Octopus.Action.Nginx.Server.HostName");
                public static readonly SpecialVariable Locations = new("Octopus.Action.Nginx.Server.Locations");
                public static readonly SpecialVariable ServerConfigName = new("Octopus.Action.Nginx.Server.ConfigName");
            }
            public static partial class Output
            {
                public static readonly SpecialVariable Prefix = new("Octopus.Action.Output");
            }
            public static partial class Package
            {
                public const string ActionTypeName = "Octopus.TentaclePackage";
                public static readonly SpecialVariable AdditionalXmlConfigurationTransforms = new("Octopus.Action.Package.AdditionalXmlConfigurationTransforms");
                public static readonly SpecialVariable AutomaticallyRunConfigurationTransformationFiles = new("Octopus.Action.Package.AutomaticallyRunConfigurationTransformationFiles");
                public static readonly SpecialVariable AutomaticallyUpdateAppSettingsAndConnectionStrings = new("Octopus.Action.Package.AutomaticallyUpdateAppSettingsAndConnectionStrings");
                public static readonly SpecialVariable CustomInstallationDirectory = new("Octopus.Action.Package.CustomInstallationDirectory");
                public static readonly SpecialVariable CustomInstallationDirectoryShouldBePurgedBeforeDeployment = new("Octopus.Action.Package.CustomInstallationDirectoryShouldBePurgedBeforeDeployment");
                public static readonly SpecialVariable FeedId = new("Octopus.Action.Package.FeedId", "Octopus.Action.Package.NuGetFeedId");
                public static readonly SpecialVariable IgnoreConfigTransformationErrors = new("Octopus.Action.Package.IgnoreConfigTransformationErrors");
                public static readonly SpecialVariable IgnoreVariableReplacementErrors = new("Octopus.Action.Package.IgnoreVariableReplacementErrors");
                public static readonly SpecialVariable NuGetFeedId = new("Octopus.Action.Package.NuGetFeedId");
                public static readonly SpecialVariable NuGetPackageId = new("Octopus.Action.Package.NuGetPackageId");
                public static readonly SpecialVariable NuGetPackageVersion = new("Octopus.Action.Package.NuGetPackageVersion");
                public static readonly SpecialVariable OriginalFileName = new("Octopus.Action.Package.OriginalFileName");
                public static readonly SpecialVariable PackageId = new("Octopus.Action.Package.PackageId", "Octopus.Action.Package.NuGetPackageId");
                public static readonly SpecialVariable PackageParameterName = new("Octopus.Action.Package.PackageParameterName");
                public static readonly SpecialVariable PackageSelectionMode = new("Octopus.Action.Package.PackageSelectionMode");
                public static readonly SpecialVariable PackageVersion = new("Octopus.Action.Package.PackageVersion", "Octopus.Action.Package.NuGetPackageVersion");
                public static readonly SpecialVariable ShouldDownloadOnTentacle = new("Octopus.Action.Package.ShouldDownloadOnTentacle");
                public static readonly SpecialVariable SkipIfAlreadyInstalled = new("Octopus.Action.Package.SkipIfAlreadyInstalled");
                public const string TransferPackageActionTypeName = "Octopus.TransferPackage";
                public static readonly SpecialVariable TransferPath = new("Octopus.Action.Package.TransferPath");
                public static readonly SpecialVariable TreatConfigTransformationWarningsAsErrors = new("Octopus.Action.Package.TreatConfigTransformationWarningsAsErrors");
                public static readonly SpecialVariable UpdateIisWebsite = new("Octopus.Action.Package.UpdateIisWebsite");
                public static readonly SpecialVariable UpdateIisWebsiteName = new("Octopus.Action.Package.UpdateIisWebsiteName");
                public static partial class Output
                {
                    public static readonly SpecialVariable DirectoryPath = new("Octopus.Action.Package.Output.DirectoryPath");
                    public static readonly SpecialVariable FileName = new("Octopus.Action.Package.Output.FileName");
                    public static readonly SpecialVariable FilePath = new("Octopus.Action.Package.Output.FilePath");
                }
            }
            public static partial class Packages
            {
                public static readonly SpecialVariable PackageCollection = new("Octopus.Action.Package");
            }
            public static partial class PowerShell
            {
                public static readonly SpecialVariable Edition = new("Octopus.Action.PowerShell.Edition");
                public static readonly SpecialVariable ExecuteWithoutProfile = new("Octopus.Action.PowerShell.ExecuteWithoutProfile");
                public static readonly SpecialVariable Password = new("Octopus.Action.PowerShell.Password");
                public static readonly SpecialVariable UniqueCachePath = new("Octopus.Action.PowerShell.UniqueCachePath");
                public static readonly SpecialVariable UserName = new("Octopus.Action.PowerShell.UserName");
            }
            public static partial class ProcessTemplate
            {
                public const string ActionTypeName = "Octopus.ProcessTemplate";
                public static readonly SpecialVariable ConsumingActionName = new("Octopus.Action.ProcessTemplate.ConsumingActionName");
                public static readonly SpecialVariable OriginatingProcessTemplateSlug = new("Octopus.Action.ProcessTemplate.OriginatingProcessTemplateSlug");
                public static readonly SpecialVariable OriginatingProcessTemplateVersion = new("Octopus.Action.ProcessTemplate.OriginatingProcessTemplateVersion");
                public static readonly SpecialVariable ProcessTemplateSlug = new("Octopus.Action.ProcessTemplate.ProcessTemplateSlug");
                public static readonly SpecialVariable ProcessTemplateVersionMask = new("Octopus.Action.ProcessTemplate.ProcessTemplateVersionMask");
            }
            public static partial class ProjectTemplate
            {
                public static readonly SpecialVariable LogoTypeName = new("Octopus.Action.ProjectTemplate.LogoTypeName");
            }
            public static partial class Script
            {
                public const string ActionTypeName = "Octopus.Script";
                public static readonly SpecialVariable ScriptBody = new("Octopus.Action.Script.ScriptBody");
                public static readonly SpecialVariable ScriptFileName = new("Octopus.Action.Script.ScriptFileName");
                public static readonly SpecialVariable ScriptSource = new("Octopus.Action.Script.ScriptSource");
                public static readonly SpecialVariable Syntax = new("Octopus.Action.Script.Syntax");
            }
            public static partial class ServiceFabric
            {
                public static readonly SpecialVariable AadClientCredentialSecret = new("Octopus.Action.ServiceFabric.AadClientCredentialSecret");
                public static readonly SpecialVariable AadCredentialType = new("Octopus.Action.ServiceFabric.AadCredentialType");
                public static readonly SpecialVariable AadUserCredentialPassword = new("Octopus.Action.ServiceFabric.AadUserCredentialPassword");
                public static readonly SpecialVariable AadUserCredentialUsername = new("Octopus.Action.ServiceFabric.AadUserCredentialUsername");
                public static readonly SpecialVariable ApplicationPackagePath = new("Octopus.Action.ServiceFabric.ApplicationPackagePath");
                public static readonly SpecialVariable CertificateFindType = new("Octopus.Action.ServiceFabric.CertificateFindType");
                public static readonly SpecialVariable CertificateFindValueOverride = new("Octopus.Action.ServiceFabric.CertificateFindValueOverride");
                public static readonly SpecialVariable CertificateStoreLocation = new("Octopus.Action.ServiceFabric.CertificateStoreLocation");
                public static readonly SpecialVariable CertificateStoreName = new("Octopus.Action.ServiceFabric.CertificateStoreName");
                public static readonly SpecialVariable ClientCertVariable = new("Octopus.Action.ServiceFabric.ClientCertVariable");
                public static readonly SpecialVariable ConnectionEndpoint = new("Octopus.Action.ServiceFabric.ConnectionEndpoint");
                public static readonly SpecialVariable CopyPackageTimeoutSec = new("Octopus.Action.ServiceFabric.CopyPackageTimeoutSec");
                public static readonly SpecialVariable DeployOnly = new("Octopus.Action.ServiceFabric.DeployOnly");
                public static readonly SpecialVariable IsLegacyMode = new("Octopus.Action.ServiceFabric.IsLegacyMode");
                public static readonly SpecialVariable LogExtractedApplicationPackage = new("Octopus.Action.ServiceFabric.LogExtractedApplicationPackage");
                public static readonly SpecialVariable OverrideUpgradeBehavior = new("Octopus.Action.ServiceFabric.OverrideUpgradeBehavior");
                public static readonly SpecialVariable OverwriteBehavior = new("Octopus.Action.ServiceFabric.OverwriteBehavior");
                public static readonly SpecialVariable PublishProfileFile = new("Octopus.Action.ServiceFabric.PublishProfileFile");
                public static readonly SpecialVariable RegisterApplicationTypeTimeoutSec = new("Octopus.Action.ServiceFabric.RegisterApplicationTypeTimeoutSec");
                public static readonly SpecialVariable SecurityMode = new("Octopus.Action.ServiceFabric.SecurityMode");
                public static readonly SpecialVariable ServerCertThumbprint = new("Octopus.Action.ServiceFabric.ServerCertThumbprint");
                public static readonly SpecialVariable SkipPackageValidation = new("Octopus.Action.ServiceFabric.SkipPackageValidation");
                public static readonly SpecialVariable UnregisterUnusedApplicationVersionsAfterUpgrade = new("Octopus.Action.ServiceFabric.UnregisterUnusedApplicationVersionsAfterUpgrade");
            }
            public static partial class Status
            {
                public static readonly SpecialVariable Code = new("Octopus.Action.Status.Code");
                public static readonly SpecialVariable Error = new("Octopus.Action.Status.Error");
                public static readonly SpecialVariable ErrorDetail = new("Octopus.Action.Status.ErrorDetail");
            }
            public static partial class Template
            {
                public static readonly SpecialVariable Id = new("Octopus.Action.Template.Id");
                public static readonly SpecialVariable Version = new("Octopus.Action.Template.Version");
            }
            public static partial class Terraform
            {
                public const string ApplyActionTypeName = "Octopus.TerraformApply";
                public const string DestroyActionTypeName = "Octopus.TerraformDestroy";
                public const string PlanActionTypeName = "Octopus.TerraformPlan";
                public const string PlanDestroyActionTypeName = "Octopus.TerraformPlanDestroy";
            }
            public static partial class Tomcat
            {
                public static readonly SpecialVariable Controller = new("Octopus.Action.Tomcat.Controller");
                public const string DeployActionTypeName = "Octopus.TomcatDeploy";
                public static readonly SpecialVariable DeployName = new("Octopus.Action.Tomcat.DeployName");
                public static readonly SpecialVariable Enabled = new("Octopus.Action.Tomcat.Enabled");
                public static readonly SpecialVariable Password = new("Octopus.Action.Tomcat.Password");
                public const string StateActionTypeName = "Octopus.TomcatState";
                public static readonly SpecialVariable User = new("Octopus.Action.Tomcat.User");
                public static readonly SpecialVariable Version = new("Octopus.Action.Tomcat.Version");
            }
            public static partial class TomcatDeployCertificate
            {
                public static readonly SpecialVariable CatalinaBase = new("Octopus.Action.TomcatDeployCertificate.CatalinaBase");
                public static readonly SpecialVariable CatalinaHome = new("Octopus.Action.TomcatDeployCertificate.CatalinaHome");
                public const string CertificateActionTypeName = "Octopus.TomcatDeployCertificate";
                public static readonly SpecialVariable Default = new("Octopus.Action.TomcatDeployCertificate.Default");
                public static readonly SpecialVariable Hostname = new("Octopus.Action.TomcatDeployCertificate.Hostname");
                public static readonly SpecialVariable Implementation = new("Octopus.Action.TomcatDeployCertificate.Implementation");
                public static readonly SpecialVariable Port = new("Octopus.Action.TomcatDeployCertificate.Port");
                public static readonly SpecialVariable PrivateKeyFilename = new("Octopus.Action.TomcatDeployCertificate.PrivateKeyFilename");
                public static readonly SpecialVariable PublicKeyFilename = new("Octopus.Action.TomcatDeployCertificate.PublicKeyFilename");
                public static readonly SpecialVariable Service = new("Octopus.Action.TomcatDeployCertificate.Service");
            }
            public static partial class Vhd
            {
                public const string ActionTypeName = "Octopus.Vhd";
                public static readonly SpecialVariable ApplicationPath = new("Octopus.Action.Vhd.ApplicationPath");
                public static readonly SpecialVariable DeployVhdToVm = new("Octopus.Action.Vhd.DeployVhdToVm");
                public static readonly SpecialVariable VmName = new("Octopus.Action.Vhd.VmName");
            }
            public static partial class WildFly
            {
                public const string CertificateActionTypeName = "Octopus.WildFlyCertificateDeploy";
                public static readonly SpecialVariable CertificateProfiles = new("Octopus.Action.WildFly.CertificateProfiles");
                public static readonly SpecialVariable CertificateRelativeTo = new("Octopus.Action.WildFly.CertificateRelativeTo");
                public static readonly SpecialVariable Controller = new("Octopus.Action.WildFly.Controller");
                public const string DeployActionTypeName = "Octopus.WildFlyDeploy";
                public static readonly SpecialVariable DeployCertificate = new("Octopus.Action.WildFly.DeployCertificate");
                public static readonly SpecialVariable DeployName = new("Octopus.Action.WildFly.DeployName");
                public static readonly SpecialVariable DisabledServerGroup = new("Octopus.Action.WildFly.DisabledServerGroup");
                public static readonly SpecialVariable ElytronKeymanagerName = new("Octopus.Action.WildFly.ElytronKeymanagerName");
                public static readonly SpecialVariable ElytronKeystoreName = new("Octopus.Action.WildFly.ElytronKeystoreName");
                public static readonly SpecialVariable ElytronSSLContextName = new("Octopus.Action.WildFly.ElytronSSLContextName");
                public static readonly SpecialVariable Enabled = new("Octopus.Action.WildFly.Enabled");
                public static readonly SpecialVariable EnabledServerGroup = new("Octopus.Action.WildFly.EnabledServerGroup");
                public static readonly SpecialVariable HTTPSPortBindingName = new("Octopus.Action.WildFly.HTTPSPortBindingName");
                public static readonly SpecialVariable Password = new("Octopus.Action.WildFly.Password");
                public static readonly SpecialVariable Port = new("Octopus.Action.WildFly.Port");
                public static readonly SpecialVariable Protocol = new("Octopus.Action.WildFly.Protocol");
                public static readonly SpecialVariable SecurityRealmName = new("Octopus.Action.WildFly.SecurityRealmName");
                public static readonly SpecialVariable ServerType = new("Octopus.Action.WildFly.ServerType");
                public const string StateActionTypeName = "Octopus.WildFlyState";
                public static readonly SpecialVariable User = new("Octopus.Action.WildFly.User");
            }
            public static partial class WindowsService
            {
                public const string ActionTypeName = "Octopus.WindowsService";
            }
        }
        public static partial class Agent
        {
            public static readonly SpecialVariable ProgramDirectoryPath = new("Octopus.Agent.ProgramDirectoryPath");
        }
        public static partial class Calamari
        {
            public static readonly SpecialVariable CopyWorkingDirectoryIncludingKeyTo = new("Octopus.Calamari.CopyWorkingDirectoryIncludingKeyTo");
            public static readonly SpecialVariable Executable = new("Octopus.Calamari.Executable");
            public static readonly SpecialVariable MachinePackageCacheRetentionPackageUnit = new("Octopus.Calamari.MachinePackageCacheRetentionPackageUnit");
            public static readonly SpecialVariable MachinePackageCacheRetentionQuantityOfPackagesToKeep = new("Octopus.Calamari.MachinePackageCacheRetentionQuantityOfPackagesToKeep");
            public static readonly SpecialVariable MachinePackageCacheRetentionQuantityOfVersionsToKeep = new("Octopus.Calamari.MachinePackageCacheRetentionQuantityOfVersionsToKeep");
            public static readonly SpecialVariable MachinePackageCacheRetentionStrategy = new("Octopus.Calamari.MachinePackageCacheRetentionStrategy");
            public static readonly SpecialVariable MachinePackageCacheRetentionVersionUnit = new("Octopus.Calamari.MachinePackageCacheRetentionVersionUnit");
            public static readonly SpecialVariable PackageRetentionPercentFreeDiskSpaceRequired = new("Octopus.Calamari.PackageRetentionPercentFreeDiskSpaceRequired");
            public static partial class ArchiveLimits
            {
                public static readonly SpecialVariable Enabled = new("Octopus.Calamari.ArchiveLimits.Enabled");
                public static readonly SpecialVariable MaximumCompressionRatio = new("Octopus.Calamari.ArchiveLimits.MaximumCompressionRatio");
                public static readonly SpecialVariable MaximumUncompressedSize = new("Octopus.Calamari.ArchiveLimits.MaximumUncompressedSize");
                public static readonly SpecialVariable MetricsEnabled = new("Octopus.Calamari.ArchiveLimits.MetricsEnabled");
            }
            public static partial class Bootstrapper
            {
                public static readonly SpecialVariable ModulePaths = new("Octopus.Calamari.Bootstrapper.ModulePaths");
            }
        }
        public static partial class Date
        {
            public static readonly SpecialVariable Day = new("Octopus.Date.Day");
            public static readonly SpecialVariable DayOfYear = new("Octopus.Date.DayOfYear");
            public static readonly SpecialVariable Month = new("Octopus.Date.Month");
            public static readonly SpecialVariable Year = new("Octopus.Date.Year");
        }
        public static partial class Deployment
        {
            public static readonly SpecialVariable AutomaticallyExcludedMachines = new("Octopus.Deployment.AutomaticallyExcludedMachines");
            public static readonly SpecialVariable Changes = new("Octopus.Deployment.Changes");
            public static readonly SpecialVariable ChangesMarkdown = new("Octopus.Deployment.ChangesMarkdown");
            public static readonly SpecialVariable Comments = new("Octopus.Deployment.Comments");
            public static readonly SpecialVariable Created = new("Octopus.Deployment.Created");
            public static readonly SpecialVariable CreatedUtc = new("Octopus.Deployment.CreatedUtc");
            public static readonly SpecialVariable DeployToDisabledMachines = new("Octopus.Deployment.DeployToDisabledMachines");
            public static readonly SpecialVariable Error = new("Octopus.Deployment.Error");
            public static readonly SpecialVariable ErrorDetail = new("Octopus.Deployment.ErrorDetail");
            public static readonly SpecialVariable ExcludedMachines = new("Octopus.Deployment.ExcludedMachines");
            public static readonly SpecialVariable ForcePackageDownload = new("Octopus.Deployment.ForcePackageDownload");
            public static readonly SpecialVariable Id = new("Octopus.Deployment.Id");
            public static readonly SpecialVariable Machines = new("Octopus.Deployment.Machines");
            public static readonly SpecialVariable Name = new("Octopus.Deployment.Name");
            public static readonly SpecialVariable PackageBuildInformation = new("Octopus.Deployment.PackageBuildInformation");
            public static readonly SpecialVariable PackageBuildMetadata = new("Octopus.Deployment.PackageBuildMetadata");
            public static readonly SpecialVariable SpecificMachines = new("Octopus.Deployment.SpecificMachines");
            public static readonly SpecialVariable SpecificTargetTagIds = new("Octopus.Deployment.SpecificTargetTagIds");
            public static readonly SpecialVariable SpecificTargetTagNames = new("Octopus.Deployment.SpecificTargetTagNames");
            public static readonly SpecialVariable WorkItems = new("Octopus.Deployment.WorkItems");
            public static readonly SpecialVariable WorkerLeaseCap = new("Octopus.Deployment.WorkerLeaseCap");
            public static partial class CreatedBy
            {
                public static readonly SpecialVariable DisplayName = new("Octopus.Deployment.CreatedBy.DisplayName");
                public static readonly SpecialVariable EmailAddress = new("Octopus.Deployment.CreatedBy.EmailAddress");
                public static readonly SpecialVariable Id = new("Octopus.Deployment.CreatedBy.Id");
                public static readonly SpecialVariable Username = new("Octopus.Deployment.CreatedBy.Username");
            }
            public static partial class PreviousSuccessful
            {
                public static readonly SpecialVariable Id = new("Octopus.Deployment.PreviousSuccessful.Id");
            }
            public static partial class ProjectTemplate
            {
                public static readonly SpecialVariable GitRef = new("Octopus.Deployment.ProjectTemplate.GitRef");
                public static readonly SpecialVariable Version = new("Octopus.Deployment.ProjectTemplate.Version");
            }
            public static partial class Tenant
            {
                public static readonly SpecialVariable Id = new("Octopus.Deployment.Tenant.Id");
                public static readonly SpecialVariable Name = new("Octopus.Deployment.Tenant.Name");
                public static readonly SpecialVariable Slug = new("Octopus.Deployment.Tenant.Slug");
                public static readonly SpecialVariable Tags = new("Octopus.Deployment.Tenant.Tags");
            }
            public static partial class Trigger
            {
                public static readonly SpecialVariable Id = new("Octopus.Deployment.Trigger.Id");
                public static readonly SpecialVariable Name = new("Octopus.Deployment.Trigger.Name");
            }
        }
        public static partial class Environment
        {
            public static readonly SpecialVariable Id = new("Octopus.Environment.Id");
            public static readonly SpecialVariable Name = new("Octopus.Environment.Name");
            public static readonly SpecialVariable ParentEnvironmentId = new("Octopus.Environment.ParentEnvironmentId");
            public static readonly SpecialVariable Slug = new("Octopus.Environment.Slug");
            public static readonly SpecialVariable SortOrder = new("Octopus.Environment.SortOrder");
        }
        public static partial class FeatureToggles
        {
            public static readonly SpecialVariable ClientIdentifier = new("Octopus.FeatureToggles.ClientIdentifier");
        }
        public static partial class Machine
        {
            public static readonly SpecialVariable CommunicationStyle = new("Octopus.Machine.CommunicationStyle");
            public static readonly SpecialVariable DeploymentTargetType = new("Octopus.Machine.DeploymentTargetType");
            public static readonly SpecialVariable Hostname = new("Octopus.Machine.Hostname");
            public static readonly SpecialVariable Id = new("Octopus.Machine.Id");
            public static readonly SpecialVariable Name = new("Octopus.Machine.Name");
            public static readonly SpecialVariable Roles = new("Octopus.Machine.Roles");
            public static readonly SpecialVariable Tags = new("Octopus.Machine.Tags");
            public static readonly SpecialVariable TenantIds = new("Octopus.Machine.TenantIds");
        }
        public static partial class Project
        {
            public static readonly SpecialVariable Id = new("Octopus.Project.Id");
            public static readonly SpecialVariable Name = new("Octopus.Project.Name");
            public static readonly SpecialVariable Slug = new("Octopus.Project.Slug");
            public static partial class Git
            {
                public static readonly SpecialVariable BasePath = new("Octopus.Project.Git.BasePath");
            }
        }
        public static partial class ProjectGroup
        {
            public static readonly SpecialVariable Id = new("Octopus.ProjectGroup.Id");
            public static readonly SpecialVariable Name = new("Octopus.ProjectGroup.Name");
            public static readonly SpecialVariable Slug = new("Octopus.ProjectGroup.Slug");
        }
        public static partial class Release
        {
            public static readonly SpecialVariable Created = new("Octopus.Release.Created");
            public static readonly SpecialVariable CreatedUtc = new("Octopus.Release.CreatedUtc");
            public static readonly SpecialVariable Id = new("Octopus.Release.Id");
            public static readonly SpecialVariable Notes = new("Octopus.Release.Notes");
            public static readonly SpecialVariable Number = new("Octopus.Release.Number");
            public static readonly SpecialVariable WorkItems = new("Octopus.Release.WorkItems");
            public static partial class BuildInformation
            {
            }
            public static partial class Channel
            {
                public static readonly SpecialVariable Id = new("Octopus.Release.Channel.Id");
                public static readonly SpecialVariable Name = new("Octopus.Release.Channel.Name");
            }
            public static partial class CurrentForEnvironment
            {
                public static readonly SpecialVariable Id = new("Octopus.Release.CurrentForEnvironment.Id");
                public static readonly SpecialVariable Number = new("Octopus.Release.CurrentForEnvironment.Number");
            }
            public static partial class CustomFields
            {
            }
            public static partial class Git
            {
                public static readonly SpecialVariable BranchName = new("Octopus.Release.Git.BranchName");
                public static readonly SpecialVariable CommitHash = new("Octopus.Release.Git.CommitHash");
                public static readonly SpecialVariable Ref = new("Octopus.Release.Git.Ref");
                public static readonly SpecialVariable TagName = new("Octopus.Release.Git.TagName");
            }
            public static partial class Previous
            {
                public static readonly SpecialVariable Id = new("Octopus.Release.Previous.Id");
                public static readonly SpecialVariable Number = new("Octopus.Release.Previous.Number");
            }
            public static partial class PreviousForEnvironment
            {
                public static readonly SpecialVariable Id = new("Octopus.Release.PreviousForEnvironment.Id");
                public static readonly SpecialVariable Number = new("Octopus.Release.PreviousForEnvironment.Number");
            }
        }
        public static partial class Runbook
        {
            public static readonly SpecialVariable Id = new("Octopus.Runbook.Id");
            public static readonly SpecialVariable Name = new("Octopus.Runbook.Name");
        }
        public static partial class RunbookRun
        {
            public static readonly SpecialVariable Comments = new("Octopus.RunbookRun.Comments");
            public static readonly SpecialVariable Created = new("Octopus.RunbookRun.Created");
            public static readonly SpecialVariable CreatedUtc = new("Octopus.RunbookRun.CreatedUtc");
            public static readonly SpecialVariable ForcePackageDownload = new("Octopus.RunbookRun.ForcePackageDownload");
            public static readonly SpecialVariable Id = new("Octopus.RunbookRun.Id");
            public static readonly SpecialVariable Name = new("Octopus.RunbookRun.Name");
            public static partial class Git
            {
                public static readonly SpecialVariable BranchName = new("Octopus.RunbookRun.Git.BranchName");
                public static readonly SpecialVariable CommitHash = new("Octopus.RunbookRun.Git.CommitHash");
                public static readonly SpecialVariable Ref = new("Octopus.RunbookRun.Git.Ref");
                public static readonly SpecialVariable TagName = new("Octopus.RunbookRun.Git.TagName");
            }
            public static partial class PreviousSuccessful
            {
                public static readonly SpecialVariable Id = new("Octopus.RunbookRun.PreviousSuccessful.Id");
            }
        }
        public static partial class RunbookSnapshot
        {
            public static readonly SpecialVariable Id = new("Octopus.RunbookSnapshot.Id");
            public static readonly SpecialVariable Name = new("Octopus.RunbookSnapshot.Name");
            public static readonly SpecialVariable Notes = new("Octopus.RunbookSnapshot.Notes");
            public static partial class CurrentForEnvironment
            {
                public static readonly SpecialVariable Id = new("Octopus.RunbookSnapshot.CurrentForEnvironment.Id");
                public static readonly SpecialVariable Name = new("Octopus.RunbookSnapshot.CurrentForEnvironment.Name");
            }
            public static partial class Previous
            {
                public static readonly SpecialVariable Id = new("Octopus.RunbookSnapshot.Previous.Id");
                public static readonly SpecialVariable Name = new("Octopus.RunbookSnapshot.Previous.Name");
            }
            public static partial class PreviousForEnvironment
            {
                public static readonly SpecialVariable Id = new("Octopus.RunbookSnapshot.PreviousForEnvironment.Id");
                public static readonly SpecialVariable Name = new("Octopus.RunbookSnapshot.PreviousForEnvironment.Name");
            }
        }
        public static partial class Script
        {
            public const string ModuleLanguagePrefix = "Octopus.Script.Module.Language[";
            public const string ModulePrefix = "Octopus.Script.Module[";
        }
        public static partial class ServerTask
        {
            public static readonly SpecialVariable ConcurrencyTag = new("Octopus.Task.ConcurrencyTag");
            public static readonly SpecialVariable Id = new("Octopus.Task.Id");
            public static readonly SpecialVariable Name = new("Octopus.Task.Name");
            public static readonly SpecialVariable QueueTime = new("Octopus.Task.QueueTime");
            public static readonly SpecialVariable QueueTimeExpiry = new("Octopus.Task.QueueTimeExpiry");
        }
        public static partial class Space
        {
            public static readonly SpecialVariable Id = new("Octopus.Space.Id");
            public static readonly SpecialVariable Name = new("Octopus.Space.Name");
            public static readonly SpecialVariable Slug = new("Octopus.Space.Slug");
        }
        public static partial class Step
        {
            public static readonly SpecialVariable ConditionVariableExpression = new("Octopus.Step.ConditionVariableExpression");
            public static readonly SpecialVariable Id = new("Octopus.Step.Id");
            public static readonly SpecialVariable Name = new("Octopus.Step.Name");
            public static readonly SpecialVariable Number = new("Octopus.Step.Number");
            public static readonly SpecialVariable Slug = new("Octopus.Step.Slug");
            public static partial class Status
            {
                public static readonly SpecialVariable Code = new("Octopus.Step.Status.Code");
                public static readonly SpecialVariable Error = new("Octopus.Step.Status.Error");
                public static readonly SpecialVariable ErrorDetail = new("Octopus.Step.Status.ErrorDetail");
            }
        }
        public static partial class TagSets
        {
        }
        public static partial class Tentacle
        {
            public static partial class Agent
            {
                public static readonly SpecialVariable ApplicationDirectoryPath = new("Octopus.Tentacle.Agent.ApplicationDirectoryPath");
                public static readonly SpecialVariable InstanceName = new("Octopus.Tentacle.Agent.InstanceName");
                public static readonly SpecialVariable ProgramDirectoryPath = new("Octopus.Tentacle.Agent.ProgramDirectoryPath");
            }
            public static partial class CurrentDeployment
            {
                public static readonly SpecialVariable PackageFilePath = new("Octopus.Tentacle.CurrentDeployment.PackageFilePath");
                public static readonly SpecialVariable RetentionPolicySubset = new("Octopus.Tentacle.CurrentDeployment.RetentionPolicySubset");
                public static readonly SpecialVariable TargetedRoles = new("Octopus.Tentacle.CurrentDeployment.TargetedRoles");
            }
        }
        public static partial class Time
        {
            public static readonly SpecialVariable Hour = new("Octopus.Time.Hour");
            public static readonly SpecialVariable Minute = new("Octopus.Time.Minute");
            public static readonly SpecialVariable Second = new("Octopus.Time.Second");
        }
        public static partial class Version
        {
            public static readonly SpecialVariable LastBuild = new("Octopus.Version.LastBuild");
            public static readonly SpecialVariable LastMajor = new("Octopus.Version.LastMajor");
            public static readonly SpecialVariable LastMinor = new("Octopus.Version.LastMinor");
            public static readonly SpecialVariable LastPatch = new("Octopus.Version.LastPatch");
            public static readonly SpecialVariable LastRevision = new("Octopus.Version.LastRevision");
            public static readonly SpecialVariable LastSuffix = new("Octopus.Version.LastSuffix");
            public static readonly SpecialVariable NextBuild = new("Octopus.Version.NextBuild");
            public static readonly SpecialVariable NextMajor = new("Octopus.Version.NextMajor");
            public static readonly SpecialVariable NextMinor = new("Octopus.Version.NextMinor");
            public static readonly SpecialVariable NextPatch = new("Octopus.Version.NextPatch");
            public static readonly SpecialVariable NextRevision = new("Octopus.Version.NextRevision");
            public static readonly SpecialVariable NextSuffix = new("Octopus.Version.NextSuffix");
            public static partial class Channel
            {
                public static readonly SpecialVariable LastBuild = new("Octopus.Version.Channel.LastBuild");
                public static readonly SpecialVariable LastMajor = new("Octopus.Version.Channel.LastMajor");
                public static readonly SpecialVariable LastMinor = new("Octopus.Version.Channel.LastMinor");
                public static readonly SpecialVariable LastPatch = new("Octopus.Version.Channel.LastPatch");
                public static readonly SpecialVariable LastRevision = new("Octopus.Version.Channel.LastRevision");
                public static readonly SpecialVariable LastSuffix = new("Octopus.Version.Channel.LastSuffix");
                public static readonly SpecialVariable NextBuild = new("Octopus.Version.Channel.NextBuild");
                public static readonly SpecialVariable NextMajor = new("Octopus.Version.Channel.NextMajor");
                public static readonly SpecialVariable NextMinor = new("Octopus.Version.Channel.NextMinor");
                public static readonly SpecialVariable NextPatch = new("Octopus.Version.Channel.NextPatch");
                public static readonly SpecialVariable NextRevision = new("Octopus.Version.Channel.NextRevision");
                public static readonly SpecialVariable NextSuffix = new("Octopus.Version.Channel.NextSuffix");
            }
        }
        public static partial class Web
        {
            public static readonly SpecialVariable BaseUrl = new("Octopus.Web.BaseUrl");
            public static readonly SpecialVariable DeploymentLink = new("Octopus.Web.DeploymentLink");
            public static readonly SpecialVariable ProjectLink = new("Octopus.Web.ProjectLink");
            public static readonly SpecialVariable ReleaseLink = new("Octopus.Web.ReleaseLink");
            public static readonly SpecialVariable RunbookRunLink = new("Octopus.Web.RunbookRunLink");
            public static readonly SpecialVariable RunbookSnapshotLink = new("Octopus.Web.RunbookSnapshotLink");
            public static readonly SpecialVariable ServerUri = new("Octopus.Web.ServerUri");
        }
        public static partial class WorkerPool
        {
            public static readonly SpecialVariable Id = new("Octopus.WorkerPool.Id");
            public static readonly SpecialVariable Name = new("Octopus.WorkerPool.Name");
            public static partial class DynamicWorkerPool
            {
                public static readonly SpecialVariable WorkerType = new("Octopus.WorkerPool.DynamicWorkerPool.WorkerType");
            }
        }    }
}
