// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
// The catalogue of well-known variable names. Each name follows the member path it is reached by
// ("SpecialVariables.Action.Package.FeedId" is "Octopus.Action.Package.FeedId") except where the
// program's own literals show another name; action type names and option values are plain strings.
// Generated from the member paths the program uses; the name-building methods are in SpecialVariables.Methods.cs.
// A name the program uses as plain text (in string arrays, as dictionary keys) is a constant marked
// [VariableName]; a name that carries deprecated aliases or is written as a template is a SpecialVariable.
namespace Octopus.Variables.Special
{
    public static partial class SpecialVariables
    {
        /// <summary>
        /// Everything here is a compile-time string constant except the few static readonly
        /// SpecialVariable fields, which are built once when the class initializes. C# copies const
        /// values into each calling assembly at compile time, so a changed constant only reaches
        /// callers after they are rebuilt, while the SpecialVariable fields are read at run time.
        /// No member computes, checks or looks up a name.
        /// </summary>
        [VariableName] public const string AllowInteractivePowerShell = "Octopus.AllowInteractivePowerShell";
        [VariableName] public const string BypassDeploymentMutex = "Octopus.BypassDeploymentMutex";
        [VariableName] public const string DeleteScriptsOnCleanup = "Octopus.DeleteScriptsOnCleanup";
        [VariableName] public const string EnabledFeatureToggles = "Octopus.EnabledFeatureToggles";
        [VariableName] public const string FailTargetDiscovery = "Octopus.FailTargetDiscovery";
        [VariableName] public const string FailureEncountered = "Octopus.FailureEncountered";
        [VariableName] public const string HasLatestCalamariVersion = "Octopus.HasLatestCalamariVersion";
        [VariableName] public const string HasWarnings = "Octopus.HasWarnings";
        [VariableName] public const string HealthCheckMessages = "Octopus.HealthCheckMessages";
        [VariableName] public const string PrintEvaluatedVariables = "Octopus.PrintEvaluatedVariables";
        [VariableName] public const string PrintVariables = "Octopus.PrintVariables";
        [VariableName] public const string RetentionPolicyDaysToKeep = "Octopus.RetentionPolicyDaysToKeep";
        [VariableName] public const string RetentionPolicyItemsToKeep = "Octopus.RetentionPolicyItemsToKeep";
        [VariableName] public const string RetentionPolicySet = "Octopus.RetentionPolicySet";
        [VariableName] public const string StagedPackageFullPathOnRemoteMachine = "Octopus.StagedPackageFullPathOnRemoteMachine";
        [VariableName] public const string StagedPackageHash = "Octopus.StagedPackageHash";
        [VariableName] public const string StagedPackageSize = "Octopus.StagedPackageSize";
        [VariableName] public const string SuppressDuplicateVariableWarning = "Octopus.SuppressDuplicateVariableWarning";
        [VariableName] public const string SuppressNestedScriptWarning = "Octopus.SuppressNestedScriptWarning";
        [VariableName] public const string UseGuidedFailure = "Octopus.UseGuidedFailure";
        [VariableName] public const string UseNakedScript = "Octopus.UseNakedScript";
        [VariableName] public const string UseRawScript = "Octopus.UseRawScript";

        public static partial class Account
        {
            [VariableName] public const string AccountType = "Octopus.Account.AccountType";
            [VariableName] public const string Id = "Octopus.Account.Id";
            [VariableName] public const string Name = "Octopus.Account.Name";
            [VariableName] public const string Password = "Octopus.Account.Password";
            [VariableName] public const string Token = "Octopus.Account.Token";
            [VariableName] public const string Username = "Octopus.Account.Username";
            public static partial class OpenIdConnect
            {
                [VariableName] public const string Audience = "Octopus.Account.OpenIdConnect.Audience";
            }
        }
        public static partial class Acquire
        {
            [VariableName] public const string DeltaCompressionEnabled = "Octopus.Acquire.DeltaCompressionEnabled";
            [VariableName] public const string MaxParallelism = "Octopus.Acquire.MaxParallelism";
        }
        public static partial class Action
        {
            [VariableName] public const string ConditionVariableExpression = "Octopus.Action.ConditionVariableExpression";
            [VariableName] public const string EnabledFeatures = "Octopus.Action.EnabledFeatures";
            [VariableName] public const string Id = "Octopus.Action.Id";
            [VariableName] public const string IsSkipped = "Octopus.Action.IsSkipped";
            [VariableName] public const string MaxParallelism = "Octopus.Action.MaxParallelism";
            [VariableName] public const string Name = "Octopus.Action.Name";
            [VariableName] public const string Number = "Octopus.Action.Number";
            [VariableName] public const string RunOnServer = "Octopus.Action.RunOnServer";
            [VariableName] public const string SkipDeploymentJournal = "Octopus.Action.SkipDeploymentJournal";
            [VariableName] public const string StepName = "Octopus.Action.StepName";
            [VariableName] public const string StructuredConfigurationVariablesTargets = "Octopus.Action.StructuredConfigurationVariablesTargets";
            [VariableName] public const string TargetRoles = "Octopus.Action.TargetRoles";
            public static partial class Amazon
            {
                [VariableName] public const string AccessKey = "Octopus.Action.Amazon.AccessKey";
                [VariableName] public const string SecretKey = "Octopus.Action.Amazon.SecretKey";
            }
            public static partial class ArgoCD
            {
                public static partial class Git
                {
                    [VariableName] public const string CommitMessageSummary = "Octopus.Action.ArgoCD.Git.CommitMessageSummary";
                    [VariableName] public const string CommitMethod = "Octopus.Action.ArgoCD.Git.CommitMethod";
                }
                public static partial class Input
                {
                    [VariableName] public const string TriggeringActionName = "Octopus.Action.ArgoCD.Input.TriggeringActionName";
                }
                public static partial class Output
                {
                    [VariableName] public const string GatewayIds = "Octopus.Action.ArgoCD.Output.GatewayIds";
                    [VariableName] public const string GitUris = "Octopus.Action.ArgoCD.Output.GitUris";
                    [VariableName] public const string MatchingApplicationMatchingSourceCounts = "Octopus.Action.ArgoCD.Output.MatchingApplicationMatchingSourceCounts";
                    [VariableName] public const string MatchingApplicationTotalSourceCounts = "Octopus.Action.ArgoCD.Output.MatchingApplicationTotalSourceCounts";
                    [VariableName] public const string MatchingApplications = "Octopus.Action.ArgoCD.Output.MatchingApplications";
                    [VariableName] public const string UpdatedApplicationSourceCounts = "Octopus.Action.ArgoCD.Output.UpdatedApplicationSourceCounts";
                    [VariableName] public const string UpdatedApplications = "Octopus.Action.ArgoCD.Output.UpdatedApplications";
                    [VariableName] public const string UpdatedImages = "Octopus.Action.ArgoCD.Output.UpdatedImages";
                    [VariableName] public const string VerifyArgoApplicationSyncResult = "Octopus.Action.ArgoCD.Output.VerifyArgoApplicationSyncResult";
                }
                public static partial class PullRequest
                {
                    [VariableName] public const string Create = "Octopus.Action.ArgoCD.PullRequest.Create";
                    [VariableName] public const string Environments = "Octopus.Action.ArgoCD.PullRequest.Environments";
                    [VariableName] public const string EnvironmentsTemplateParameter = "Octopus.Action.ArgoCD.PullRequest.EnvironmentsTemplateParameter";
                }
                public static partial class StepVerification
                {
                    [VariableName] public const string Method = "Octopus.Action.ArgoCD.StepVerification.Method";
                    [VariableName] public const string Timeout = "Octopus.Action.ArgoCD.StepVerification.Timeout";
                }
                public static partial class Sync
                {
                    [VariableName] public const string Environments = "Octopus.Action.ArgoCD.Sync.Environments";
                    [VariableName] public const string EnvironmentsTemplateParameter = "Octopus.Action.ArgoCD.Sync.EnvironmentsTemplateParameter";
                    [VariableName] public const string Mode = "Octopus.Action.ArgoCD.Sync.Mode";
                }
            }
            public static partial class AutoRetry
            {
                [VariableName] public const string CurrentCount = "Octopus.Action.AutoRetry.CurrentCount";
                [VariableName] public const string MaximumCount = "Octopus.Action.AutoRetry.MaximumCount";
                [VariableName] public const string MinimumBackoff = "Octopus.Action.AutoRetry.MinimumBackoff";
            }
            public static partial class Azure
            {
                [VariableName] public const string AccountId = "Octopus.Action.Azure.AccountId";
                public const string ActionTypeNameForDeprecatedAzureStep = "Octopus.Azure";
                public const string CloudServiceActionTypeName = "Octopus.AzureCloudService";
                [VariableName] public const string ClientId = "Octopus.Action.Azure.ClientId";
                [VariableName] public const string IsLegacyMode = "Octopus.Action.Azure.IsLegacyMode";
                [VariableName] public const string Password = "Octopus.Action.Azure.Password";
                [VariableName] public const string SubscriptionId = "Octopus.Action.Azure.SubscriptionId";
                [VariableName] public const string TenantId = "Octopus.Action.Azure.TenantId";
            }
            public static partial class AzureCloudServices
            {
                [VariableName] public const string CloudServiceConfigurationFileRelativePath = "Octopus.Action.Azure.CloudServiceConfigurationFileRelativePath";
                [VariableName] public const string PackageExtractionPath = "Octopus.Action.Azure.PackageExtractionPath";
            }
            public static partial class AzureResourceGroup
            {
                [VariableName] public const string ResourceGroupDeploymentMode = "Octopus.Action.Azure.ResourceGroupDeploymentMode";
                [VariableName] public const string ResourceGroupTemplate = "Octopus.Action.Azure.ResourceGroupTemplate";
                [VariableName] public const string ResourceGroupTemplateParameters = "Octopus.Action.Azure.ResourceGroupTemplateParameters";
                [VariableName] public const string TemplateSource = "Octopus.Action.Azure.TemplateSource";
            }
            public static partial class AzureWebApp
            {
                [VariableName] public const string AppOffline = "Octopus.Action.Azure.AppOffline";
                [VariableName] public const string PhysicalPath = "Octopus.Action.Azure.PhysicalPath";
                [VariableName] public const string PreserveAppData = "Octopus.Action.Azure.PreserveAppData";
                [VariableName] public const string RemoveAdditionalFiles = "Octopus.Action.Azure.RemoveAdditionalFiles";
                [VariableName] public const string UseChecksum = "Octopus.Action.Azure.UseChecksum";
                [VariableName] public const string WebAppName = "Octopus.Action.Azure.WebAppName";
                [VariableName] public const string WebAppSlot = "Octopus.Action.Azure.DeploymentSlot";
            }
            public static partial class Certificate
            {
                public const string ActionTypeName = "Octopus.Certificate";
                [VariableName] public const string CertificateVariable = "Octopus.Action.Certificate.CertificateVariable";
                [VariableName] public const string StoreLocation = "Octopus.Action.Certificate.StoreLocation";
                [VariableName] public const string StoreName = "Octopus.Action.Certificate.StoreName";
            }
            public static partial class Container
            {
                [VariableName] public const string Dockerfile = "Octopus.Action.Container.Dockerfile";
                [VariableName] public const string Feed = "Octopus.Action.Container.Feed";
                [VariableName] public const string GitUrl = "Octopus.Action.Container.GitUrl";
                [VariableName] public const string Image = "Octopus.Action.Container.Image";
                [VariableName] public const string Options = "Octopus.Action.Container.Options";
            }
            public static partial class DeployRelease
            {
                public const string ActionTypeName = "Octopus.DeployRelease";
                [VariableName] public const string DeploymentCondition = "Octopus.Action.DeployRelease.DeploymentCondition";
                [VariableName] public const string IsChildDeployment = "Octopus.Action.DeployRelease.IsChildDeployment";
                public static readonly SpecialVariable ProjectId = new("Octopus.Action.DeployRelease.ProjectId");
                [VariableName] public const string Variables = "Octopus.Action.DeployRelease.Variables";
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
                [VariableName] public const string AddedHost = "Octopus.Action.Docker.AddedHost";
                [VariableName] public const string Args = "Octopus.Action.Docker.Args";
                [VariableName] public const string Command = "Octopus.Action.Docker.Command";
                [VariableName] public const string DontRun = "Octopus.Action.Docker.DontRun";
                [VariableName] public const string EnvVariable = "Octopus.Action.Docker.EnvVariable";
                [VariableName] public const string NetworkAlias = "Octopus.Action.Docker.NetworkAlias";
                [VariableName] public const string NetworkContainer = "Octopus.Action.Docker.NetworkContainer";
                [VariableName] public const string NetworkCustomDriver = "Octopus.Action.Docker.NetworkCustomDriver";
                [VariableName] public const string NetworkGateway = "Octopus.Action.Docker.NetworkGateway";
                [VariableName] public const string NetworkIPRange = "Octopus.Action.Docker.NetworkIPRange";
                [VariableName] public const string NetworkName = "Octopus.Action.Docker.NetworkName";
                [VariableName] public const string NetworkSubnet = "Octopus.Action.Docker.NetworkSubnet";
                [VariableName] public const string NetworkType = "Octopus.Action.Docker.NetworkType";
                [VariableName] public const string PortAutoMap = "Octopus.Action.Docker.PortAutoMap";
                [VariableName] public const string PortMapping = "Octopus.Action.Docker.PortMapping";
                [VariableName] public const string Remove = "Octopus.Action.Docker.Remove";
                [VariableName] public const string RemoveAll = "Octopus.Action.Docker.RemoveAll";
                [VariableName] public const string RemoveByEnvironment = "Octopus.Action.Docker.RemoveByEnvironment";
                [VariableName] public const string RemoveByRelease = "Octopus.Action.Docker.RemoveByRelease";
                [VariableName] public const string RemoveByTenant = "Octopus.Action.Docker.RemoveByTenant";
                [VariableName] public const string RemoveCustomTags = "Octopus.Action.Docker.RemoveCustomTags";
                [VariableName] public const string RemoveSteps = "Octopus.Action.Docker.RemoveSteps";
                [VariableName] public const string RestartPolicy = "Octopus.Action.Docker.RestartPolicy";
                [VariableName] public const string RestartPolicyMax = "Octopus.Action.Docker.RestartPolicyMax";
                [VariableName] public const string StopTimeout = "Octopus.Action.Docker.StopTimeout";
                [VariableName] public const string VolumeBindings = "Octopus.Action.Docker.VolumeBindings";
                [VariableName] public const string VolumeDriver = "Octopus.Action.Docker.VolumeDriver";
                [VariableName] public const string VolumesFrom = "Octopus.Action.Docker.VolumesFrom";
            }
            public static partial class Email
            {
                public const string ActionTypeName = "Octopus.Email";
                [VariableName] public const string Bcc = "Octopus.Action.Email.Bcc";
                [VariableName] public const string BccTeamIds = "Octopus.Action.Email.BccTeamIds";
                [VariableName] public const string Body = "Octopus.Action.Email.Body";
                [VariableName] public const string CC = "Octopus.Action.Email.CC";
                [VariableName] public const string CCTeamIds = "Octopus.Action.Email.CCTeamIds";
                [VariableName] public const string IsHtml = "Octopus.Action.Email.IsHtml";
                [VariableName] public const string Priority = "Octopus.Action.Email.Priority";
                [VariableName] public const string Subject = "Octopus.Action.Email.Subject";
                [VariableName] public const string To = "Octopus.Action.Email.To";
                [VariableName] public const string ToTeamIds = "Octopus.Action.Email.ToTeamIds";
            }
            public static partial class ExecutionContext
            {
                [VariableName] public const string IsDynamicWorker = "Octopus.Action.ExecutionContext.IsDynamicWorker";
                [VariableName] public const string Location = "Octopus.Action.ExecutionContext.Location";
                [VariableName] public const string WorkerId = "Octopus.Action.ExecutionContext.WorkerId";
                public static partial class ExecutionLocation
                {
                    public const string DeploymentTarget = "DeploymentTarget";
                    public const string Server = "Server";
                    public const string Worker = "Worker";
                }
            }
            public static partial class ExecutionTimeout
            {
                [VariableName] public const string Minutes = "Octopus.Action.ExecutionTimeout.Minutes";
            }
            public static partial class Ftp
            {
                public const string ActionTypeName = "Octopus.Ftp";
            }
            public static partial class Git
            {
                [VariableName] public const string InputPath = "Octopus.Action.Git.InputPath";
                [VariableName] public const string Recursive = "Octopus.Action.Git.Recursive";
            }
            public static partial class GitRepository
            {
                [VariableName] public const string FilePathFilters = "Octopus.Action.GitRepository.FilePathFilters";
                public static readonly SpecialVariable Source = new("Octopus.Action.GitRepository.Source");
            }
            public static partial class GitResource
            {
                [VariableName] public const string CommitHash = "Octopus.Action.GitResource.CommitHash";
            }
            public static partial class GitResources
            {
                [VariableName] public const string GitResourceCollection = "Octopus.Action.GitResource";
            }
            public static partial class GoogleCloud
            {
                public const string ActionTypeName = "Octopus.GoogleCloudScripting";
            }
            public static partial class HealthCheck
            {
                public const string ActionTypeName = "Octopus.HealthCheck";
                [VariableName] public const string ErrorHandling = "Octopus.Action.HealthCheck.ErrorHandling";
                [VariableName] public const string IncludeMachinesInDeployment = "Octopus.Action.HealthCheck.IncludeMachinesInDeployment";
                [VariableName] public const string Type = "Octopus.Action.HealthCheck.Type";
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
                    [VariableName] public const string VirtualPath = "Octopus.Action.IISWebSite.VirtualDirectory.VirtualPath";
                    [VariableName] public const string WebSiteName = "Octopus.Action.IISWebSite.VirtualDirectory.WebSiteName";
                }
                public static partial class WebApplication
                {
                    [VariableName] public const string ApplicationPoolName = "Octopus.Action.IISWebSite.WebApplication.ApplicationPoolName";
                    [VariableName] public const string VirtualPath = "Octopus.Action.IISWebSite.WebApplication.VirtualPath";
                    [VariableName] public const string WebSiteName = "Octopus.Action.IISWebSite.WebApplication.WebSiteName";
                }
                public static partial class WebSite
                {
                    [VariableName] public const string ApplicationPoolIdentityType = "Octopus.Action.IISWebSite.ApplicationPoolIdentityType";
                    [VariableName] public const string ApplicationPoolName = "Octopus.Action.IISWebSite.ApplicationPoolName";
                    [VariableName] public const string ApplicationPoolUserName = "Octopus.Action.IISWebSite.ApplicationPoolUserName";
                    [VariableName] public const string Bindings = "Octopus.Action.IISWebSite.Bindings";
                    public static readonly SpecialVariable DeploymentType = new("Octopus.Action.IISWebSite.DeploymentType");
                    [VariableName] public const string EnableAnonymousAuthentication = "Octopus.Action.IISWebSite.EnableAnonymousAuthentication";
                    [VariableName] public const string EnableBasicAuthentication = "Octopus.Action.IISWebSite.EnableBasicAuthentication";
                    [VariableName] public const string EnableWindowsAuthentication = "Octopus.Action.IISWebSite.EnableWindowsAuthentication";
                    [VariableName] public const string WebSiteName = "Octopus.Action.IISWebSite.WebSiteName";
                }
            }
            public static partial class JavaArchive
            {
                public const string DeployActionTypeName = "Octopus.JavaArchiveDeploy";
            }
            public static partial class JavaKeystore
            {
                public const string CertificateActionTypeName = "Octopus.JavaKeystore";
                [VariableName] public const string KeystoreAlias = "Octopus.Action.JavaKeystore.KeystoreAlias";
                [VariableName] public const string KeystoreFilename = "Octopus.Action.JavaKeystore.KeystoreFilename";
                [VariableName] public const string Password = "Octopus.Action.JavaKeystore.Password";
                [VariableName] public const string Variable = "Octopus.Action.JavaKeystore.Variable";
            }
            public static partial class Kubernetes
            {
                [VariableName] public const string AksClusterName = "Octopus.Action.Kubernetes.AksClusterName";
                [VariableName] public const string AksClusterResourceGroup = "Octopus.Action.Kubernetes.AksClusterResourceGroup";
                [VariableName] public const string ClientCertificate = "Octopus.Action.Kubernetes.ClientCertificate";
                [VariableName] public const string ClusterCertificate = "Octopus.Action.Kubernetes.ClusterCertificate";
                [VariableName] public const string ClusterUrl = "Octopus.Action.Kubernetes.ClusterUrl";
                public const string DeployConfigMapActionTypeName = "Octopus.KubernetesDeployConfigMap";
                public const string DeployContainersActionTypeName = "Octopus.KubernetesDeployContainers";
                public const string DeployIngressActionTypeName = "Octopus.KubernetesDeployIngress";
                public const string DeployRawYamlActionTypeName = "Octopus.KubernetesDeployRawYaml";
                public const string DeploySecretActionTypeName = "Octopus.KubernetesDeploySecret";
                public const string DeployServiceActionTypeName = "Octopus.KubernetesDeployService";
                public const string DeployWithKustomizeActionTypeName = "Octopus.Kubernetes.Kustomize";
                [VariableName] public const string EksClusterName = "Octopus.Action.Kubernetes.EksClusterName";
                public const string HelmChartUpgradeActionTypeName = "Octopus.HelmChartUpgrade";
                [VariableName] public const string Namespace = "Octopus.Action.Kubernetes.Namespace";
                [VariableName] public const string ProxyId = "Octopus.Action.Kubernetes.ProxyId";
                public const string RunKubectlScriptActionTypeName = "Octopus.KubernetesRunScript";
                [VariableName] public const string SkipTlsVerification = "Octopus.Action.Kubernetes.SkipTlsVerification";
                public static partial class ServerSideApply
                {
                    [VariableName] public const string Enabled = "Octopus.Action.Kubernetes.ServerSideApply.Enabled";
                    [VariableName] public const string ForceConflicts = "Octopus.Action.Kubernetes.ServerSideApply.ForceConflicts";
                }
            }
            public static partial class Manual
            {
                public const string ActionTypeName = "Octopus.Manual";
                [VariableName] public const string BlockConcurrentDeployments = "Octopus.Action.Manual.BlockConcurrentDeployments";
                [VariableName] public const string Instructions = "Octopus.Action.Manual.Instructions";
                [VariableName] public const string ResponsibleTeamIds = "Octopus.Action.Manual.ResponsibleTeamIds";
                public const string ResponsibleTeamIdsSeparator = ",";
                public static partial class Output
                {
                    [VariableName] public const string Approved = "Octopus.Action.Manual.Output.Approved";
                    [VariableName] public const string Notes = "Octopus.Action.Manual.Output.Notes";
                    public static partial class ResponsibleUser
                    {
                        [VariableName] public const string DisplayName = "Octopus.Action.Manual.Output.ResponsibleUser.DisplayName";
                        [VariableName] public const string EmailAddress = "Octopus.Action.Manual.Output.ResponsibleUser.EmailAddress";
                        [VariableName] public const string Id = "Octopus.Action.Manual.Output.ResponsibleUser.Id";
                        [VariableName] public const string Username = "Octopus.Action.Manual.Output.ResponsibleUser.Username";
                    }
                }
            }
            public static partial class Nginx
            {
                public const string ActionTypeName = "Octopus.Nginx";
                [VariableName] public const string Bindings = "Octopus.Action.Nginx.Server.Bindings";
                [VariableName] public const string HostName = "Octopus.Action.Nginx.Server.HostName";
                [VariableName] public const string Locations = "Octopus.Action.Nginx.Server.Locations";
                [VariableName] public const string ServerConfigName = "Octopus.Action.Nginx.Server.ConfigName";
            }
            public static partial class Output
            {
                public static readonly SpecialVariable Prefix = new("Octopus.Action.Output");
            }
            public static partial class Package
            {
                public const string ActionTypeName = "Octopus.TentaclePackage";
                [VariableName] public const string AdditionalXmlConfigurationTransforms = "Octopus.Action.Package.AdditionalXmlConfigurationTransforms";
                [VariableName] public const string AutomaticallyRunConfigurationTransformationFiles = "Octopus.Action.Package.AutomaticallyRunConfigurationTransformationFiles";
                [VariableName] public const string AutomaticallyUpdateAppSettingsAndConnectionStrings = "Octopus.Action.Package.AutomaticallyUpdateAppSettingsAndConnectionStrings";
                [VariableName] public const string CustomInstallationDirectory = "Octopus.Action.Package.CustomInstallationDirectory";
                [VariableName] public const string CustomInstallationDirectoryShouldBePurgedBeforeDeployment = "Octopus.Action.Package.CustomInstallationDirectoryShouldBePurgedBeforeDeployment";
                public static readonly SpecialVariable FeedId = new("Octopus.Action.Package.FeedId", "Octopus.Action.Package.NuGetFeedId");
                [VariableName] public const string IgnoreConfigTransformationErrors = "Octopus.Action.Package.IgnoreConfigTransformationErrors";
                [VariableName] public const string IgnoreVariableReplacementErrors = "Octopus.Action.Package.IgnoreVariableReplacementErrors";
                [VariableName] public const string NuGetFeedId = "Octopus.Action.Package.NuGetFeedId";
                [VariableName] public const string NuGetPackageId = "Octopus.Action.Package.NuGetPackageId";
                [VariableName] public const string NuGetPackageVersion = "Octopus.Action.Package.NuGetPackageVersion";
                [VariableName] public const string OriginalFileName = "Octopus.Action.Package.OriginalFileName";
                public static readonly SpecialVariable PackageId = new("Octopus.Action.Package.PackageId", "Octopus.Action.Package.NuGetPackageId");
                [VariableName] public const string PackageParameterName = "Octopus.Action.Package.PackageParameterName";
                [VariableName] public const string PackageSelectionMode = "Octopus.Action.Package.PackageSelectionMode";
                public static readonly SpecialVariable PackageVersion = new("Octopus.Action.Package.PackageVersion", "Octopus.Action.Package.NuGetPackageVersion");
                [VariableName] public const string ShouldDownloadOnTentacle = "Octopus.Action.Package.ShouldDownloadOnTentacle";
                [VariableName] public const string SkipIfAlreadyInstalled = "Octopus.Action.Package.SkipIfAlreadyInstalled";
                public const string TransferPackageActionTypeName = "Octopus.TransferPackage";
                [VariableName] public const string TransferPath = "Octopus.Action.Package.TransferPath";
                [VariableName] public const string TreatConfigTransformationWarningsAsErrors = "Octopus.Action.Package.TreatConfigTransformationWarningsAsErrors";
                [VariableName] public const string UpdateIisWebsite = "Octopus.Action.Package.UpdateIisWebsite";
                [VariableName] public const string UpdateIisWebsiteName = "Octopus.Action.Package.UpdateIisWebsiteName";
                public static partial class Output
                {
                    [VariableName] public const string DirectoryPath = "Octopus.Action.Package.Output.DirectoryPath";
                    [VariableName] public const string FileName = "Octopus.Action.Package.Output.FileName";
                    [VariableName] public const string FilePath = "Octopus.Action.Package.Output.FilePath";
                }
            }
            public static partial class Packages
            {
                [VariableName] public const string PackageCollection = "Octopus.Action.Package";
            }
            public static partial class PowerShell
            {
                [VariableName] public const string Edition = "Octopus.Action.PowerShell.Edition";
                [VariableName] public const string ExecuteWithoutProfile = "Octopus.Action.PowerShell.ExecuteWithoutProfile";
                [VariableName] public const string Password = "Octopus.Action.PowerShell.Password";
                [VariableName] public const string UniqueCachePath = "Octopus.Action.PowerShell.UniqueCachePath";
                [VariableName] public const string UserName = "Octopus.Action.PowerShell.UserName";
            }
            public static partial class ProcessTemplate
            {
                public const string ActionTypeName = "Octopus.ProcessTemplate";
                [VariableName] public const string ConsumingActionName = "Octopus.Action.ProcessTemplate.ConsumingActionName";
                [VariableName] public const string OriginatingProcessTemplateSlug = "Octopus.Action.ProcessTemplate.OriginatingProcessTemplateSlug";
                [VariableName] public const string OriginatingProcessTemplateVersion = "Octopus.Action.ProcessTemplate.OriginatingProcessTemplateVersion";
                [VariableName] public const string ProcessTemplateSlug = "Octopus.Action.ProcessTemplate.ProcessTemplateSlug";
                [VariableName] public const string ProcessTemplateVersionMask = "Octopus.Action.ProcessTemplate.ProcessTemplateVersionMask";
            }
            public static partial class ProjectTemplate
            {
                [VariableName] public const string LogoTypeName = "Octopus.Action.ProjectTemplate.LogoTypeName";
            }
            public static partial class CustomScripts
            {
                // Property names "Octopus.Action.CustomScripts.<script>.<ext>", as the pipeline compatibility rule reads them.
                public const string Prefix = "Octopus.Action.CustomScripts.";
            }
            public static partial class Script
            {
                public const string ActionTypeName = "Octopus.Script";
                [VariableName] public const string ScriptBody = "Octopus.Action.Script.ScriptBody";
                [VariableName] public const string ScriptFileName = "Octopus.Action.Script.ScriptFileName";
                [VariableName] public const string ScriptSource = "Octopus.Action.Script.ScriptSource";
                [VariableName] public const string Syntax = "Octopus.Action.Script.Syntax";
            }
            public static partial class ServiceFabric
            {
                [VariableName] public const string AadClientCredentialSecret = "Octopus.Action.ServiceFabric.AadClientCredentialSecret";
                [VariableName] public const string AadCredentialType = "Octopus.Action.ServiceFabric.AadCredentialType";
                [VariableName] public const string AadUserCredentialPassword = "Octopus.Action.ServiceFabric.AadUserCredentialPassword";
                [VariableName] public const string AadUserCredentialUsername = "Octopus.Action.ServiceFabric.AadUserCredentialUsername";
                [VariableName] public const string ApplicationPackagePath = "Octopus.Action.ServiceFabric.ApplicationPackagePath";
                [VariableName] public const string CertificateFindType = "Octopus.Action.ServiceFabric.CertificateFindType";
                [VariableName] public const string CertificateFindValueOverride = "Octopus.Action.ServiceFabric.CertificateFindValueOverride";
                [VariableName] public const string CertificateStoreLocation = "Octopus.Action.ServiceFabric.CertificateStoreLocation";
                [VariableName] public const string CertificateStoreName = "Octopus.Action.ServiceFabric.CertificateStoreName";
                [VariableName] public const string ClientCertVariable = "Octopus.Action.ServiceFabric.ClientCertVariable";
                [VariableName] public const string ConnectionEndpoint = "Octopus.Action.ServiceFabric.ConnectionEndpoint";
                [VariableName] public const string CopyPackageTimeoutSec = "Octopus.Action.ServiceFabric.CopyPackageTimeoutSec";
                [VariableName] public const string DeployOnly = "Octopus.Action.ServiceFabric.DeployOnly";
                [VariableName] public const string IsLegacyMode = "Octopus.Action.ServiceFabric.IsLegacyMode";
                [VariableName] public const string LogExtractedApplicationPackage = "Octopus.Action.ServiceFabric.LogExtractedApplicationPackage";
                [VariableName] public const string OverrideUpgradeBehavior = "Octopus.Action.ServiceFabric.OverrideUpgradeBehavior";
                [VariableName] public const string OverwriteBehavior = "Octopus.Action.ServiceFabric.OverwriteBehavior";
                [VariableName] public const string PublishProfileFile = "Octopus.Action.ServiceFabric.PublishProfileFile";
                [VariableName] public const string RegisterApplicationTypeTimeoutSec = "Octopus.Action.ServiceFabric.RegisterApplicationTypeTimeoutSec";
                [VariableName] public const string SecurityMode = "Octopus.Action.ServiceFabric.SecurityMode";
                [VariableName] public const string ServerCertThumbprint = "Octopus.Action.ServiceFabric.ServerCertThumbprint";
                [VariableName] public const string SkipPackageValidation = "Octopus.Action.ServiceFabric.SkipPackageValidation";
                [VariableName] public const string UnregisterUnusedApplicationVersionsAfterUpgrade = "Octopus.Action.ServiceFabric.UnregisterUnusedApplicationVersionsAfterUpgrade";
            }
            public static partial class Status
            {
                [VariableName] public const string Code = "Octopus.Action.Status.Code";
                [VariableName] public const string Error = "Octopus.Action.Status.Error";
                [VariableName] public const string ErrorDetail = "Octopus.Action.Status.ErrorDetail";
            }
            public static partial class Template
            {
                [VariableName] public const string Id = "Octopus.Action.Template.Id";
                [VariableName] public const string Version = "Octopus.Action.Template.Version";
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
                [VariableName] public const string Controller = "Octopus.Action.Tomcat.Controller";
                public const string DeployActionTypeName = "Octopus.TomcatDeploy";
                [VariableName] public const string DeployName = "Octopus.Action.Tomcat.DeployName";
                [VariableName] public const string Enabled = "Octopus.Action.Tomcat.Enabled";
                [VariableName] public const string Password = "Octopus.Action.Tomcat.Password";
                public const string StateActionTypeName = "Octopus.TomcatState";
                [VariableName] public const string User = "Octopus.Action.Tomcat.User";
                [VariableName] public const string Version = "Octopus.Action.Tomcat.Version";
            }
            public static partial class TomcatDeployCertificate
            {
                [VariableName] public const string CatalinaBase = "Octopus.Action.TomcatDeployCertificate.CatalinaBase";
                [VariableName] public const string CatalinaHome = "Octopus.Action.TomcatDeployCertificate.CatalinaHome";
                public const string CertificateActionTypeName = "Octopus.TomcatDeployCertificate";
                [VariableName] public const string Default = "Octopus.Action.TomcatDeployCertificate.Default";
                [VariableName] public const string Hostname = "Octopus.Action.TomcatDeployCertificate.Hostname";
                [VariableName] public const string Implementation = "Octopus.Action.TomcatDeployCertificate.Implementation";
                [VariableName] public const string Port = "Octopus.Action.TomcatDeployCertificate.Port";
                [VariableName] public const string PrivateKeyFilename = "Octopus.Action.TomcatDeployCertificate.PrivateKeyFilename";
                [VariableName] public const string PublicKeyFilename = "Octopus.Action.TomcatDeployCertificate.PublicKeyFilename";
                [VariableName] public const string Service = "Octopus.Action.TomcatDeployCertificate.Service";
            }
            public static partial class Vhd
            {
                public const string ActionTypeName = "Octopus.Vhd";
                [VariableName] public const string ApplicationPath = "Octopus.Action.Vhd.ApplicationPath";
                [VariableName] public const string DeployVhdToVm = "Octopus.Action.Vhd.DeployVhdToVm";
                [VariableName] public const string VmName = "Octopus.Action.Vhd.VmName";
            }
            public static partial class WildFly
            {
                public const string CertificateActionTypeName = "Octopus.WildFlyCertificateDeploy";
                [VariableName] public const string CertificateProfiles = "Octopus.Action.WildFly.CertificateProfiles";
                [VariableName] public const string CertificateRelativeTo = "Octopus.Action.WildFly.CertificateRelativeTo";
                [VariableName] public const string Controller = "Octopus.Action.WildFly.Controller";
                public const string DeployActionTypeName = "Octopus.WildFlyDeploy";
                [VariableName] public const string DeployCertificate = "Octopus.Action.WildFly.DeployCertificate";
                [VariableName] public const string DeployName = "Octopus.Action.WildFly.DeployName";
                [VariableName] public const string DisabledServerGroup = "Octopus.Action.WildFly.DisabledServerGroup";
                [VariableName] public const string ElytronKeymanagerName = "Octopus.Action.WildFly.ElytronKeymanagerName";
                [VariableName] public const string ElytronKeystoreName = "Octopus.Action.WildFly.ElytronKeystoreName";
                [VariableName] public const string ElytronSSLContextName = "Octopus.Action.WildFly.ElytronSSLContextName";
                [VariableName] public const string Enabled = "Octopus.Action.WildFly.Enabled";
                [VariableName] public const string EnabledServerGroup = "Octopus.Action.WildFly.EnabledServerGroup";
                [VariableName] public const string HTTPSPortBindingName = "Octopus.Action.WildFly.HTTPSPortBindingName";
                [VariableName] public const string Password = "Octopus.Action.WildFly.Password";
                [VariableName] public const string Port = "Octopus.Action.WildFly.Port";
                [VariableName] public const string Protocol = "Octopus.Action.WildFly.Protocol";
                [VariableName] public const string SecurityRealmName = "Octopus.Action.WildFly.SecurityRealmName";
                [VariableName] public const string ServerType = "Octopus.Action.WildFly.ServerType";
                public const string StateActionTypeName = "Octopus.WildFlyState";
                [VariableName] public const string User = "Octopus.Action.WildFly.User";
            }
            public static partial class WindowsService
            {
                public const string ActionTypeName = "Octopus.WindowsService";
            }
        }
        public static partial class Agent
        {
            [VariableName] public const string ProgramDirectoryPath = "Octopus.Agent.ProgramDirectoryPath";
        }
        public static partial class Calamari
        {
            [VariableName] public const string CopyWorkingDirectoryIncludingKeyTo = "Octopus.Calamari.CopyWorkingDirectoryIncludingKeyTo";
            [VariableName] public const string Executable = "Octopus.Calamari.Executable";
            [VariableName] public const string MachinePackageCacheRetentionPackageUnit = "Octopus.Calamari.MachinePackageCacheRetentionPackageUnit";
            [VariableName] public const string MachinePackageCacheRetentionQuantityOfPackagesToKeep = "Octopus.Calamari.MachinePackageCacheRetentionQuantityOfPackagesToKeep";
            [VariableName] public const string MachinePackageCacheRetentionQuantityOfVersionsToKeep = "Octopus.Calamari.MachinePackageCacheRetentionQuantityOfVersionsToKeep";
            [VariableName] public const string MachinePackageCacheRetentionStrategy = "Octopus.Calamari.MachinePackageCacheRetentionStrategy";
            [VariableName] public const string MachinePackageCacheRetentionVersionUnit = "Octopus.Calamari.MachinePackageCacheRetentionVersionUnit";
            [VariableName] public const string PackageRetentionPercentFreeDiskSpaceRequired = "Octopus.Calamari.PackageRetentionPercentFreeDiskSpaceRequired";
            public static partial class ArchiveLimits
            {
                [VariableName] public const string Enabled = "Octopus.Calamari.ArchiveLimits.Enabled";
                [VariableName] public const string MaximumCompressionRatio = "Octopus.Calamari.ArchiveLimits.MaximumCompressionRatio";
                [VariableName] public const string MaximumUncompressedSize = "Octopus.Calamari.ArchiveLimits.MaximumUncompressedSize";
                [VariableName] public const string MetricsEnabled = "Octopus.Calamari.ArchiveLimits.MetricsEnabled";
            }
            public static partial class Bootstrapper
            {
                [VariableName] public const string ModulePaths = "Octopus.Calamari.Bootstrapper.ModulePaths";
            }
        }
        public static partial class Date
        {
            [VariableName] public const string Day = "Octopus.Date.Day";
            [VariableName] public const string DayOfYear = "Octopus.Date.DayOfYear";
            [VariableName] public const string Month = "Octopus.Date.Month";
            [VariableName] public const string Year = "Octopus.Date.Year";
        }
        public static partial class Deployment
        {
            [VariableName] public const string AutomaticallyExcludedMachines = "Octopus.Deployment.AutomaticallyExcludedMachines";
            [VariableName] public const string Changes = "Octopus.Deployment.Changes";
            [VariableName] public const string ChangesMarkdown = "Octopus.Deployment.ChangesMarkdown";
            [VariableName] public const string Comments = "Octopus.Deployment.Comments";
            [VariableName] public const string Created = "Octopus.Deployment.Created";
            [VariableName] public const string CreatedUtc = "Octopus.Deployment.CreatedUtc";
            [VariableName] public const string DeployToDisabledMachines = "Octopus.Deployment.DeployToDisabledMachines";
            [VariableName] public const string Error = "Octopus.Deployment.Error";
            [VariableName] public const string ErrorDetail = "Octopus.Deployment.ErrorDetail";
            [VariableName] public const string ExcludedMachines = "Octopus.Deployment.ExcludedMachines";
            [VariableName] public const string ForcePackageDownload = "Octopus.Deployment.ForcePackageDownload";
            [VariableName] public const string Id = "Octopus.Deployment.Id";
            [VariableName] public const string Machines = "Octopus.Deployment.Machines";
            [VariableName] public const string Name = "Octopus.Deployment.Name";
            [VariableName] public const string PackageBuildInformation = "Octopus.Deployment.PackageBuildInformation";
            [VariableName] public const string PackageBuildMetadata = "Octopus.Deployment.PackageBuildMetadata";
            [VariableName] public const string SpecificMachines = "Octopus.Deployment.SpecificMachines";
            [VariableName] public const string SpecificTargetTagIds = "Octopus.Deployment.SpecificTargetTagIds";
            [VariableName] public const string SpecificTargetTagNames = "Octopus.Deployment.SpecificTargetTagNames";
            [VariableName] public const string WorkItems = "Octopus.Deployment.WorkItems";
            [VariableName] public const string WorkerLeaseCap = "Octopus.Deployment.WorkerLeaseCap";
            public static partial class CreatedBy
            {
                [VariableName] public const string DisplayName = "Octopus.Deployment.CreatedBy.DisplayName";
                [VariableName] public const string EmailAddress = "Octopus.Deployment.CreatedBy.EmailAddress";
                [VariableName] public const string Id = "Octopus.Deployment.CreatedBy.Id";
                [VariableName] public const string Username = "Octopus.Deployment.CreatedBy.Username";
            }
            public static partial class PreviousSuccessful
            {
                [VariableName] public const string Id = "Octopus.Deployment.PreviousSuccessful.Id";
            }
            public static partial class ProjectTemplate
            {
                [VariableName] public const string GitRef = "Octopus.Deployment.ProjectTemplate.GitRef";
                [VariableName] public const string Version = "Octopus.Deployment.ProjectTemplate.Version";
            }
            public static partial class Tenant
            {
                [VariableName] public const string Id = "Octopus.Deployment.Tenant.Id";
                [VariableName] public const string Name = "Octopus.Deployment.Tenant.Name";
                [VariableName] public const string Slug = "Octopus.Deployment.Tenant.Slug";
                [VariableName] public const string Tags = "Octopus.Deployment.Tenant.Tags";
            }
            public static partial class Trigger
            {
                [VariableName] public const string Id = "Octopus.Deployment.Trigger.Id";
                [VariableName] public const string Name = "Octopus.Deployment.Trigger.Name";
            }
        }
        public static partial class Environment
        {
            [VariableName] public const string Id = "Octopus.Environment.Id";
            [VariableName] public const string Name = "Octopus.Environment.Name";
            [VariableName] public const string ParentEnvironmentId = "Octopus.Environment.ParentEnvironmentId";
            [VariableName] public const string Slug = "Octopus.Environment.Slug";
            [VariableName] public const string SortOrder = "Octopus.Environment.SortOrder";
        }
        public static partial class FeatureToggles
        {
            [VariableName] public const string ClientIdentifier = "Octopus.FeatureToggles.ClientIdentifier";
        }
        public static partial class Machine
        {
            public static readonly SpecialVariable CommunicationStyle = new("Octopus.Machine.CommunicationStyle");
            public static readonly SpecialVariable DeploymentTargetType = new("Octopus.Machine.DeploymentTargetType");
            [VariableName] public const string Hostname = "Octopus.Machine.Hostname";
            [VariableName] public const string Id = "Octopus.Machine.Id";
            [VariableName] public const string Name = "Octopus.Machine.Name";
            [VariableName] public const string Roles = "Octopus.Machine.Roles";
            [VariableName] public const string Tags = "Octopus.Machine.Tags";
            [VariableName] public const string TenantIds = "Octopus.Machine.TenantIds";
        }
        public static partial class Project
        {
            [VariableName] public const string Id = "Octopus.Project.Id";
            [VariableName] public const string Name = "Octopus.Project.Name";
            [VariableName] public const string Slug = "Octopus.Project.Slug";
            public static partial class Git
            {
                [VariableName] public const string BasePath = "Octopus.Project.Git.BasePath";
            }
        }
        public static partial class ProjectGroup
        {
            [VariableName] public const string Id = "Octopus.ProjectGroup.Id";
            [VariableName] public const string Name = "Octopus.ProjectGroup.Name";
            [VariableName] public const string Slug = "Octopus.ProjectGroup.Slug";
        }
        public static partial class Release
        {
            [VariableName] public const string Created = "Octopus.Release.Created";
            [VariableName] public const string CreatedUtc = "Octopus.Release.CreatedUtc";
            [VariableName] public const string Id = "Octopus.Release.Id";
            [VariableName] public const string Notes = "Octopus.Release.Notes";
            [VariableName] public const string Number = "Octopus.Release.Number";
            [VariableName] public const string WorkItems = "Octopus.Release.WorkItems";
            public static partial class BuildInformation
            {
            }
            public static partial class Channel
            {
                [VariableName] public const string Id = "Octopus.Release.Channel.Id";
                [VariableName] public const string Name = "Octopus.Release.Channel.Name";
            }
            public static partial class CurrentForEnvironment
            {
                [VariableName] public const string Id = "Octopus.Release.CurrentForEnvironment.Id";
                [VariableName] public const string Number = "Octopus.Release.CurrentForEnvironment.Number";
            }
            public static partial class CustomFields
            {
            }
            public static partial class Git
            {
                [VariableName] public const string BranchName = "Octopus.Release.Git.BranchName";
                [VariableName] public const string CommitHash = "Octopus.Release.Git.CommitHash";
                [VariableName] public const string Ref = "Octopus.Release.Git.Ref";
                [VariableName] public const string TagName = "Octopus.Release.Git.TagName";
            }
            public static partial class Previous
            {
                [VariableName] public const string Id = "Octopus.Release.Previous.Id";
                [VariableName] public const string Number = "Octopus.Release.Previous.Number";
            }
            public static partial class PreviousForEnvironment
            {
                [VariableName] public const string Id = "Octopus.Release.PreviousForEnvironment.Id";
                [VariableName] public const string Number = "Octopus.Release.PreviousForEnvironment.Number";
            }
        }
        public static partial class Runbook
        {
            [VariableName] public const string Id = "Octopus.Runbook.Id";
            [VariableName] public const string Name = "Octopus.Runbook.Name";
        }
        public static partial class RunbookRun
        {
            [VariableName] public const string Comments = "Octopus.RunbookRun.Comments";
            [VariableName] public const string Created = "Octopus.RunbookRun.Created";
            [VariableName] public const string CreatedUtc = "Octopus.RunbookRun.CreatedUtc";
            [VariableName] public const string ForcePackageDownload = "Octopus.RunbookRun.ForcePackageDownload";
            [VariableName] public const string Id = "Octopus.RunbookRun.Id";
            [VariableName] public const string Name = "Octopus.RunbookRun.Name";
            public static partial class Git
            {
                [VariableName] public const string BranchName = "Octopus.RunbookRun.Git.BranchName";
                [VariableName] public const string CommitHash = "Octopus.RunbookRun.Git.CommitHash";
                [VariableName] public const string Ref = "Octopus.RunbookRun.Git.Ref";
                [VariableName] public const string TagName = "Octopus.RunbookRun.Git.TagName";
            }
            public static partial class PreviousSuccessful
            {
                [VariableName] public const string Id = "Octopus.RunbookRun.PreviousSuccessful.Id";
            }
        }
        public static partial class RunbookSnapshot
        {
            [VariableName] public const string Id = "Octopus.RunbookSnapshot.Id";
            [VariableName] public const string Name = "Octopus.RunbookSnapshot.Name";
            [VariableName] public const string Notes = "Octopus.RunbookSnapshot.Notes";
            public static partial class CurrentForEnvironment
            {
                [VariableName] public const string Id = "Octopus.RunbookSnapshot.CurrentForEnvironment.Id";
                [VariableName] public const string Name = "Octopus.RunbookSnapshot.CurrentForEnvironment.Name";
            }
            public static partial class Previous
            {
                [VariableName] public const string Id = "Octopus.RunbookSnapshot.Previous.Id";
                [VariableName] public const string Name = "Octopus.RunbookSnapshot.Previous.Name";
            }
            public static partial class PreviousForEnvironment
            {
                [VariableName] public const string Id = "Octopus.RunbookSnapshot.PreviousForEnvironment.Id";
                [VariableName] public const string Name = "Octopus.RunbookSnapshot.PreviousForEnvironment.Name";
            }
        }
        public static partial class Script
        {
            public const string ModuleLanguagePrefix = "Octopus.Script.Module.Language[";
            public const string ModulePrefix = "Octopus.Script.Module[";
        }
        public static partial class ServerTask
        {
            [VariableName] public const string ConcurrencyTag = "Octopus.Task.ConcurrencyTag";
            [VariableName] public const string Id = "Octopus.Task.Id";
            [VariableName] public const string Name = "Octopus.Task.Name";
            [VariableName] public const string QueueTime = "Octopus.Task.QueueTime";
            [VariableName] public const string QueueTimeExpiry = "Octopus.Task.QueueTimeExpiry";
        }
        public static partial class Space
        {
            [VariableName] public const string Id = "Octopus.Space.Id";
            [VariableName] public const string Name = "Octopus.Space.Name";
            [VariableName] public const string Slug = "Octopus.Space.Slug";
        }
        public static partial class Step
        {
            [VariableName] public const string ConditionVariableExpression = "Octopus.Step.ConditionVariableExpression";
            [VariableName] public const string Id = "Octopus.Step.Id";
            [VariableName] public const string Name = "Octopus.Step.Name";
            [VariableName] public const string Number = "Octopus.Step.Number";
            [VariableName] public const string Slug = "Octopus.Step.Slug";
            public static partial class Status
            {
                [VariableName] public const string Code = "Octopus.Step.Status.Code";
                [VariableName] public const string Error = "Octopus.Step.Status.Error";
                [VariableName] public const string ErrorDetail = "Octopus.Step.Status.ErrorDetail";
            }
        }
        public static partial class TagSets
        {
        }
        public static partial class Tentacle
        {
            public static partial class Agent
            {
                [VariableName] public const string ApplicationDirectoryPath = "Octopus.Tentacle.Agent.ApplicationDirectoryPath";
                [VariableName] public const string InstanceName = "Octopus.Tentacle.Agent.InstanceName";
                [VariableName] public const string ProgramDirectoryPath = "Octopus.Tentacle.Agent.ProgramDirectoryPath";
            }
            public static partial class CurrentDeployment
            {
                [VariableName] public const string PackageFilePath = "Octopus.Tentacle.CurrentDeployment.PackageFilePath";
                [VariableName] public const string RetentionPolicySubset = "Octopus.Tentacle.CurrentDeployment.RetentionPolicySubset";
                [VariableName] public const string TargetedRoles = "Octopus.Tentacle.CurrentDeployment.TargetedRoles";
            }
        }
        public static partial class Time
        {
            [VariableName] public const string Hour = "Octopus.Time.Hour";
            [VariableName] public const string Minute = "Octopus.Time.Minute";
            [VariableName] public const string Second = "Octopus.Time.Second";
        }
        public static partial class Version
        {
            [VariableName] public const string LastBuild = "Octopus.Version.LastBuild";
            public static readonly SpecialVariable LastMajor = new("Octopus.Version.LastMajor");
            public static readonly SpecialVariable LastMinor = new("Octopus.Version.LastMinor");
            [VariableName] public const string LastPatch = "Octopus.Version.LastPatch";
            [VariableName] public const string LastRevision = "Octopus.Version.LastRevision";
            [VariableName] public const string LastSuffix = "Octopus.Version.LastSuffix";
            [VariableName] public const string NextBuild = "Octopus.Version.NextBuild";
            [VariableName] public const string NextMajor = "Octopus.Version.NextMajor";
            [VariableName] public const string NextMinor = "Octopus.Version.NextMinor";
            public static readonly SpecialVariable NextPatch = new("Octopus.Version.NextPatch");
            [VariableName] public const string NextRevision = "Octopus.Version.NextRevision";
            [VariableName] public const string NextSuffix = "Octopus.Version.NextSuffix";
            public static partial class Channel
            {
                [VariableName] public const string LastBuild = "Octopus.Version.Channel.LastBuild";
                public static readonly SpecialVariable LastMajor = new("Octopus.Version.Channel.LastMajor");
                public static readonly SpecialVariable LastMinor = new("Octopus.Version.Channel.LastMinor");
                [VariableName] public const string LastPatch = "Octopus.Version.Channel.LastPatch";
                [VariableName] public const string LastRevision = "Octopus.Version.Channel.LastRevision";
                [VariableName] public const string LastSuffix = "Octopus.Version.Channel.LastSuffix";
                [VariableName] public const string NextBuild = "Octopus.Version.Channel.NextBuild";
                [VariableName] public const string NextMajor = "Octopus.Version.Channel.NextMajor";
                [VariableName] public const string NextMinor = "Octopus.Version.Channel.NextMinor";
                public static readonly SpecialVariable NextPatch = new("Octopus.Version.Channel.NextPatch");
                [VariableName] public const string NextRevision = "Octopus.Version.Channel.NextRevision";
                [VariableName] public const string NextSuffix = "Octopus.Version.Channel.NextSuffix";
            }
        }
        public static partial class Web
        {
            [VariableName] public const string BaseUrl = "Octopus.Web.BaseUrl";
            [VariableName] public const string DeploymentLink = "Octopus.Web.DeploymentLink";
            [VariableName] public const string ProjectLink = "Octopus.Web.ProjectLink";
            [VariableName] public const string ReleaseLink = "Octopus.Web.ReleaseLink";
            [VariableName] public const string RunbookRunLink = "Octopus.Web.RunbookRunLink";
            [VariableName] public const string RunbookSnapshotLink = "Octopus.Web.RunbookSnapshotLink";
            [VariableName] public const string ServerUri = "Octopus.Web.ServerUri";
        }
        public static partial class WorkerPool
        {
            [VariableName] public const string Id = "Octopus.WorkerPool.Id";
            [VariableName] public const string Name = "Octopus.WorkerPool.Name";
            public static partial class DynamicWorkerPool
            {
                [VariableName] public const string WorkerType = "Octopus.WorkerPool.DynamicWorkerPool.WorkerType";
            }
        }    }
}
