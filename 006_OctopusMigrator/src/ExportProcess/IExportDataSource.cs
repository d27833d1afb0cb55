/*
 * A read contract covering each kind of stored model that an export can pull. Most methods return
 * a sequence of one model type, while the license and SMTP configuration come back as single
 * objects. Tenant variables are the only data fetched per owner, by tenant id.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Machines;
using License = Octopus.Core.Model.Installation.License;
using SmtpConfiguration = Octopus.Core.Model.Smtp.SmtpConfiguration;

namespace Octopus.Migrator.ExportProcess
{
    public interface IExportDataSource
    {
        IEnumerable<Project> GetProjects();
        IEnumerable<ProjectGroup> GetProjectGroups();
        IEnumerable<Lifecycle> GetLifeCycles();
        IEnumerable<DeploymentEnvironment> GetEnvironments();
        IEnumerable<Tenant> GetTenants();
        IEnumerable<LibraryVariableSet> GetLibraryVariableSets();
        IEnumerable<Feed> GetFeeds();
        IEnumerable<CommunityActionTemplate> GetCommunityActionTemplates();
        IEnumerable<ActionTemplate> GetActionTemplates();
        IEnumerable<Machine> GetMachines();
        IEnumerable<MachinePolicy> GetMachinePolicies();
        IEnumerable<Subscription> GetSubscriptions();
        IEnumerable<Account> GetAccounts();
        IEnumerable<Release> GetReleases();
        IEnumerable<Deployment> GetDeployments();
        /// <summary>
        /// Scoped to one tenant, so a caller gathers all tenant variables by listing the tenants
        /// and querying each id.
        /// </summary>
        IEnumerable<TenantVariable> GetTenantVariables(string tenantId);
        IEnumerable<ServerTask> GetServerTasks();
        IEnumerable<Event> GetEvents();
        IEnumerable<Team> GetTeams();
        IEnumerable<User> GetUsers();
        IEnumerable<CertificateConfiguration> GetCertificateConfiguration();
        IEnumerable<UserRole> GetUserRoles();
        IEnumerable<ApiKey> GetApiKeys();
        /// <summary>
        /// Returns single objects rather than sequences; the aliases above bind License and
        /// SmtpConfiguration to the Installation and Smtp model types.
        /// </summary>
        License GetLicense();
        SmtpConfiguration GetSmtpConfiguration();
        IEnumerable<Certificate> GetCertificates();
        IEnumerable<ActionTemplateVersion> GetActionTemplateVersions();
    }
}
