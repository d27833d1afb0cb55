/*
 * Assigns each importer type a fixed rank and checks, at construction, that every supplied
 * importer has one. For returns that rank. Many importers share rank 5; channels rank 100,
 * deployments 110 and action template versions 120, after tenants at 80 and machines at 10.
 */
using System;
using System.Collections.Generic;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class ImportOrder
    {
        /// <summary>
        /// Keyed by the concrete importer type, so a subclass of a listed importer needs its own
        /// entry.
        /// </summary>
        private IDictionary<Type, int> order;

        public ImportOrder(IEnumerable<IImporter> importers)
        {
            order = EstablishOrder();
            AssertOrderSpecifiedForAllImporters(importers);
        }

        public int For(IImporter importer)
        {
            // An importer whose type is not listed throws KeyNotFoundException here; the
            // constructor check only covers the importers it was given.
            return order[importer.GetType()];
        }

        private void AssertOrderSpecifiedForAllImporters(IEnumerable<IImporter> importers)
        {
            foreach (var importer in importers)
            {
                var importerType = importer.GetType();
                if (!order.ContainsKey(importerType))
                {
                    // Uses "NA" in the message when the importer reports no model type.
                    var modelType = importer.Type == null ? "NA" : importer.Type.Name;
                    throw new ImportOrderNotSpecfiedException(String.Format("Import order for {0} hasn't been specified. Go to {1} and specify the order in such a way that the dependecies of {2} are imported first.", importerType.Name, typeof(ImportOrder).FullName, modelType));
                }
            }
        }

        private IDictionary<Type, int> EstablishOrder()
        {
            // A new importer must be added here or construction fails; a type listed twice makes
            // the dictionary initializer throw ArgumentException.
            return new Dictionary<Type, int>
            {
                {typeof(TagSetImporter), 0},

                {typeof(CertificateImporter), 5},
                {typeof(ExtensionConfigurationImporter), 5},
                {typeof(VariableSetImporter), 5},
                {typeof(UserRoleImporter), 5},
                {typeof(UserImporter), 5},
                {typeof(SmtpConfigurationImporter), 5},
                {typeof(LifecycleImporter), 5},
                {typeof(LibraryVariableSetImporter), 5},
                {typeof(ProjectGroupImporter), 5},
                {typeof(ServerConfigurationImporter), 5},
                {typeof(WebPortalConfigurationImporter), 5},
                {typeof(SubscriptionImporter), 5},
                {typeof(ServerTaskImporter), 5},
                {typeof(ArtifactImporter), 5},
                {typeof(ReleaseImporter), 5},
                {typeof(ProxyImporter), 5},
                {typeof(ProjectTriggerImporter), 5},
                {typeof(ProjectImporter), 5},
                {typeof(MachinePolicyImporter), 5},
                {typeof(LicenseImporter), 5},
                {typeof(FeedImporter), 5},
                {typeof(FeaturesConfigurationImporter), 5},
                {typeof(EventImporter), 5},
                {typeof(DeploymentEnvironmentImporter), 5},
                {typeof(CertificateConfigurationImporter), 5},
                {typeof(CommunityActionTemplateImporter), 5},
                {typeof(ActionTemplateImporter), 5},
                {typeof(DeploymentProcessImporter), 5},
                {typeof(DashboardConfigurationImporter), 5},
                {typeof(ApiKeyImporter), 5},
                {typeof (AccountImporter), 5},

                {typeof(MachineImporter), 10},

                {typeof(TenantImporter), 80},
                
                {typeof (ChannelImporter), 100},
                {typeof(DeploymentImporter), 110},
                {typeof(ActionTemplateVersionImporter), 120}
            };
        }
    }

    internal class ImportOrderNotSpecfiedException : Exception
    {
        public ImportOrderNotSpecfiedException(string message) : base(message)
        {
        }
    }
}
