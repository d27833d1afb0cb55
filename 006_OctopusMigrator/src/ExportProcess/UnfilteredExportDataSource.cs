/*
 * Reads every exportable document type from one relational transaction without filtering. Most
 * collection getters go through the generic Get, which queries all rows of the type. The
 * certificate configuration, license and SMTP settings are loaded by fixed ids, and tenant
 * variables are queried per tenant. Only the getters marked virtual can be overridden; the API
 * key, certificate, event, license, server task, SMTP, team, user role and user getters cannot.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using ActionTemplate = Octopus.Core.Model.Projects.ActionTemplate;
using ActionTemplateVersion = Octopus.Core.Model.Projects.ActionTemplateVersion;

namespace Octopus.Migrator.ExportProcess
{
    public class UnfilteredExportDataSource : IExportDataSource
    {
        /// <summary>
        /// Every getter queries through this one transaction, which this class receives and never
        /// disposes.
        /// </summary>
        private readonly IRelationalTransaction transaction;

        public UnfilteredExportDataSource(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        /// <summary>
        /// Issues a query with no Where clause, so every row of T is returned. The constraint
        /// limits T to classes with an Id.
        /// </summary>
        private IEnumerable<T> Get<T>() where T : class, IId<object>
        {
            return transaction.Query<T>().Stream();
        }

        public virtual IEnumerable<Account> GetAccounts()
        {
            return Get<Account>();
        }

        public virtual IEnumerable<ActionTemplate> GetActionTemplates()
        {
            return Get<ActionTemplate>();
        }

        public virtual IEnumerable<ActionTemplateVersion> GetActionTemplateVersions()
        {
            return Get<ActionTemplateVersion>();
        }

        public IEnumerable<ApiKey> GetApiKeys()
        {
            return Get<ApiKey>();
        }

        public IEnumerable<CertificateConfiguration> GetCertificateConfiguration()
        {
            // Loads just the two documents with these fixed ids, the global certificate
            // configuration and the one under Certificate.AzureId, rather than querying the whole
            // table.
            return transaction.Load<CertificateConfiguration>(new[] { CertificateConfiguration.GlobalId, Octopus.Core.Model.Security.Certificate.AzureId });
        }

        public IEnumerable<Octopus.Core.Model.Certificate> GetCertificates()
        {
            return Get<Octopus.Core.Model.Certificate>();
        }

        public virtual IEnumerable<CommunityActionTemplate> GetCommunityActionTemplates()
        {
            return Get<CommunityActionTemplate>();
        }

        public virtual IEnumerable<Deployment> GetDeployments()
        {
            return Get<Deployment>();
        }

        public virtual IEnumerable<DeploymentEnvironment> GetEnvironments()
        {
            return Get<DeploymentEnvironment>();
        }

        public IEnumerable<Octopus.Core.Model.Events.Event> GetEvents()
        {
            return Get<Octopus.Core.Model.Events.Event>();
        }

        public virtual IEnumerable<Octopus.Core.Model.Feeds.Feed> GetFeeds()
        {
            return Get<Octopus.Core.Model.Feeds.Feed>();
        }

        public virtual IEnumerable<LibraryVariableSet> GetLibraryVariableSets()
        {
            return Get<LibraryVariableSet>();
        }

        public License GetLicense()
        {
            // The license is a single document loaded by the fixed id "license".
            return transaction.Load<License>("license");
        }

        public virtual IEnumerable<Lifecycle> GetLifeCycles()
        {
            return Get<Lifecycle>();
        }

        public virtual IEnumerable<MachinePolicy> GetMachinePolicies()
        {
            return Get<MachinePolicy>();
        }

        public virtual IEnumerable<Machine> GetMachines()
        {
            return Get<Machine>();
        }

        public virtual IEnumerable<ProjectGroup> GetProjectGroups()
        {
            return Get<ProjectGroup>();
        }

        public virtual IEnumerable<Project> GetProjects()
        {
            return Get<Project>();
        }

        public virtual IEnumerable<Release> GetReleases()
        {
            return Get<Release>();
        }

        public IEnumerable<ServerTask> GetServerTasks()
        {
            return Get<ServerTask>();
        }

        public SmtpConfiguration GetSmtpConfiguration()
        {
            // The SMTP settings are a single document stored under SmtpConfiguration.SingletonId.
            return transaction.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);
        }

        public virtual IEnumerable<Subscription> GetSubscriptions()
        {
            return Get<Subscription>();
        }

        public IEnumerable<Team> GetTeams()
        {
            return Get<Team>();
        }

        public virtual IEnumerable<Octopus.Core.Model.Tenants.Tenant> GetTenants()
        {
            return Get<Octopus.Core.Model.Tenants.Tenant>();
        }

        public virtual IEnumerable<TenantVariable> GetTenantVariables(string tenantId)
        {
            // The tenant id is passed as the @tenantId parameter rather than spliced into the SQL
            // text, and the matching rows are streamed.
            return transaction.Query<TenantVariable>().Where("[TenantId] = @tenantId").Parameter("tenantId", tenantId).Stream();
        }

        public IEnumerable<UserRole> GetUserRoles()
        {
            return Get<UserRole>();
        }

        public IEnumerable<User> GetUsers()
        {
            return Get<User>();
        }
    }
}
