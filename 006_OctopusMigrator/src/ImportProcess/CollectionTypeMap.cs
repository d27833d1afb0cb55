/*
 * Maps a collection name from migrated data to the model type its documents belong to. Each
 * collection accepts a singular and a plural spelling, matched exactly by the switch. A null
 * result means no type. That covers a null name, an unknown name, and BackupConfiguration, which
 * is listed but maps to nothing.
 */
using System;

namespace Octopus.Migrator.ImportProcess
{
    public class CollectionTypeMap
    {
        /// <summary>
        /// Takes a string, so it is an overload beside the inherited object.GetType(), not a
        /// replacement; calling GetType() with no arguments still returns CollectionTypeMap itself.
        /// </summary>
        public Type GetType(string collectionName)
        {
            // A switch on a null string matches no case and reaches the final return null, so this
            // early check gives the same result sooner.
            if (collectionName == null)
                return null;

            // Matching is ordinal and case-sensitive: "Users" gives User, while "users" or "USERS"
            // matches no case and falls to the final null.
            switch (collectionName)
            {
                case "Artifact":
                case "Artifacts":
                    return typeof(Octopus.Core.Model.ServerTasks.Artifact);
                case "Certificate":
                case "Certificates":
                    return typeof(Octopus.Core.Model.Configuration.CertificateConfiguration);
                case "SmtpConfiguration":
                case "SmtpConfigurations":
                    return typeof(Octopus.Core.Model.Smtp.SmtpConfiguration);
                case "MaintenanceConfiguration":
                case "MaintenanceConfigurations":
                    return typeof(Octopus.Core.Model.Maintenance.MaintenanceConfiguration);
                case "BuiltInRepositoryConfiguration":
                case "BuiltInRepositoryConfigurations":
                    return typeof(Octopus.Core.Model.NuGet.BuiltInRepositoryConfiguration);
                case "UserRole":
                case "UserRoles":
                    return typeof(Octopus.Core.Model.Users.UserRole);
                case "User":
                case "Users":
                    return typeof(Octopus.Core.Model.Users.User);
                case "DeploymentEnvironment":
                case "DeploymentEnvironments":
                    return typeof(Octopus.Core.Model.Environments.DeploymentEnvironment);
                case "ProjectGroup":
                case "ProjectGroups":
                    return typeof(Octopus.Core.Model.Projects.ProjectGroup);
                case "Feed":
                case "Feeds":
                    // Feed documents are one of the types whose source id Identity.GetIdFor keeps
                    // instead of allocating a new one.
                    return typeof(Octopus.Core.Model.Feeds.Feed);
                case "ActionTemplate":
                case "ActionTemplates":
                    return typeof(Octopus.Core.Model.Projects.ActionTemplate);
                case "Lifecycle":
                case "Lifecycles":
                    return typeof(Octopus.Core.Model.Lifecycles.Lifecycle);
                case "Machine":
                case "Machines":
                    // Machine collections map to DeploymentTarget, not to a type named Machine, so
                    // the collection name alone doesn't predict the type here.
                    return typeof(Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget);
                case "MachinePolicy":
                case "MachinePolicies":
                    return typeof(Octopus.Core.Model.Policies.MachinePolicy);
                case "Subscription":
                case "Subscriptions":
                    return typeof(Octopus.Core.Model.Subscriptions.Subscription);
                case "ApiKey":
                case "ApiKeys":
                    // ApiKey is another type whose source id Identity.GetIdFor keeps unchanged.
                    return typeof(Octopus.Core.Model.Users.ApiKey);
                case "Project":
                case "Projects":
                    return typeof(Octopus.Core.Model.Projects.Project);
                case "ProjectTrigger":
                case "ProjectTriggers":
                    return typeof(Octopus.Core.Model.Projects.ProjectTrigger.ProjectTrigger);
                case "Release":
                case "Releases":
                    return typeof(Octopus.Core.Model.Projects.Release);
                case "Event":
                case "Events":
                    return typeof(Octopus.Core.Model.Events.Event);
                case "Deployment":
                case "Deployments":
                    return typeof(Octopus.Core.Model.Projects.Deployment);
                case "LibraryVariableSet":
                case "LibraryVariableSets":
                    return typeof(Octopus.Core.Model.Variables.LibraryVariableSet);
                case "DashboardConfiguration":
                case "DashboardConfigurations":
                    return typeof(Octopus.Core.Model.Dashboards.DashboardConfiguration);
                case "Team":
                case "Teams":
                    return typeof(Octopus.Core.Model.Users.Team);
                case "License":
                case "Licenses":
                    return typeof(Octopus.Core.Model.Installation.License);
                case "ServerTask":
                case "ServerTasks":
                    return typeof(Octopus.Core.Model.ServerTasks.ServerTask);
                case "BackupConfiguration":
                case "BackupConfigurations":
                    // BackupConfiguration is recognised but still yields null, which a caller
                    // cannot tell apart from an unknown name.
                    return null;
                case "DeploymentProcess":
                case "DeploymentProcesses":
                    return typeof(Octopus.Core.Model.Projects.DeploymentProcess);
                case "VariableSet":
                case "VariableSets":
                    return typeof(Octopus.Core.Model.Variables.VariableSet);
                case "UpgradeAvailability":
                case "UpgradeAvailabilities":
                    return typeof(Octopus.Core.Model.Installation.UpgradeAvailability);
                case "UpgradeConfiguration":
                case "UpgradeConfigurations":
                    return typeof(Octopus.Core.Model.Upgrades.UpgradeConfiguration);
                case "ScheduleConfiguration":
                case "ScheduleConfigurations":
                    return typeof(Octopus.Core.Model.Schedules.ScheduleConfiguration);
                case "Invitation":
                case "Invitations":
                    return typeof(Octopus.Core.Model.Users.Invitation);
            }

            // Reached for any name not listed, including an empty string or a name with
            // surrounding whitespace; unknown names never throw.
            return null;
        }
    }
}
