/*
 * Gathers the accounts, certificates and worker pools that project template parameters point at,
 * then loads them for one space so callers can show their names. GetReferencedResources first
 * scans the templates synchronously and collects string IDs from each parameter's variable values
 * plus its default. It then runs three independent queries, one per store. Each query keeps only
 * documents in the given space whose ID was collected. The results come back as a Resources object
 * that callers deconstruct into three dictionaries. An ID with no matching document in that space
 * is simply absent as a key rather than causing an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.WorkerPools.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Certificates;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;
using Octopus.TinyTypes;
using CalvaDor.Extensibility.Sashimi.Aws.Common.ControlTypes;
using CalvaDor.Extensibility.Sashimi.Azure.Common.ControlTypes;
using CalvaDor.Extensibility.Sashimi.GoogleCloud.Accounts.ControlTypes;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts
{
    public class TemplateVariableResourceLoader
    {
        private readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        private readonly IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore;
        private readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        
        /// <summary>
        /// Passed to ApplyChecksToResultsOnly in every loader below; the text states why referenced
        /// resources the user cannot see, or that no longer exist, must not stop the load.
        /// </summary>
        private const string DoNotThrowIfNoPermissionOrMissingExplanation =
                "We want to display 'missing' chip for variable value when user doesn't have permission for referenced resource, or the referenced resource doesn't exist";
        
        private const string DoNotThrowForResourcesFromAnotherSpaceExplanation =
            """
            Binding a variable to a resource from another space is technically possible. 
            However, throwing an exception can leave users unable to edit project template variables. 
            To prevent this, we want to load referenced resources without throwing an error and display a 'missing resource' icon instead";
            """;

        public TemplateVariableResourceLoader(
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            IReadOnlyDocumentStore<Certificate, string> certificateDocumentStore,
            IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore)
        {
            this.accountDocumentStore = accountDocumentStore;
            this.certificateDocumentStore = certificateDocumentStore;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
        }
        
        /// <summary>
        /// The three loads are awaited one after another and do not depend on each other, so their
        /// order does not affect the result.
        /// </summary>
        public  async Task<Resources> GetReferencedResources(SpaceId spaceId, IReadOnlyList<ActionTemplateParameter> templates, IHaveTemplateValue[] variables, CancellationToken cancellationToken)
        {
            var (accountValues, certificateValues, workerPoolValues) = CollectReferencedResources(templates, variables);

            var accounts = await LoadAccountNames(spaceId, accountValues, cancellationToken);
            var certificates = await LoadCertificateNames(spaceId, certificateValues, cancellationToken);
            var workerPools = await LoadWorkerPools(spaceId, workerPoolValues, cancellationToken);

            return new Resources(accounts, certificates, workerPools);
        }

        /// <summary>
        /// Holds the three dictionaries as given, without copying them. Deconstruct hands back the
        /// same instances, so a caller can write var (accounts, certificates, workerPools) =
        /// resources.
        /// </summary>
        public class Resources 
        {
            readonly Dictionary<AccountId, string> accountNames;
            readonly Dictionary<CertificateId, string> certificateNames;
            readonly Dictionary<WorkerPoolId, WorkerPoolResource> workerPoolResources;

            public Resources(Dictionary<AccountId, string> accountNames, Dictionary<CertificateId, string> certificateNames, Dictionary<WorkerPoolId, WorkerPoolResource> workerPoolResources)
            {
                this.accountNames = accountNames;
                this.certificateNames = certificateNames;
                this.workerPoolResources = workerPoolResources;
            }

            public void Deconstruct(out Dictionary<AccountId, string> accounts, out Dictionary<CertificateId, string> certificates, out Dictionary<WorkerPoolId, WorkerPoolResource> workerPools)
            {
                accounts = this.accountNames;
                certificates = this.certificateNames;
                workerPools = this.workerPoolResources;
            }
        }
        
        static (IReadOnlyCollection<string> AccountValues, IReadOnlyCollection<string> CertificateValues, IReadOnlyCollection<string> WorkerPoolValues)
            CollectReferencedResources(IReadOnlyList<ActionTemplateParameter> templates, IEnumerable<IHaveTemplateValue> variables)
        {
            var accountValues = new List<string>();
            var certificateValues = new List<string>();
            var workerPoolValues = new List<string>();

            // Variables with a null Value are dropped before grouping. The lookup is keyed by
            // TemplateId, so all values bound to the same template end up under one key.
            var variableValues = variables
                .Where(v => v.Value != null)
                .ToLookup(v => v.TemplateId, v => v.Value.Value);

            foreach (var template in templates)
            {
                // Templates without the control-type display setting, or with a control type not
                // tested below, add no IDs at all.
                if (template.DisplaySettings.TryGetValue(ControlTypeDisplayExtensionMethods.DisplaySettingsKey, out var controlType))
                {
                    // Username/password, Google Cloud, Azure and AWS account controls all feed the
                    // same account list, because every account type lives in one account store.
                    if (controlType == ControlType.UsernamePasswordAccount.Value ||
                        controlType == GoogleCloudControlType.GoogleCloudAccount.Value ||
                        controlType == AzureControlType.AzureAccount.Value ||
                        controlType == AmazonWebServicesControlType.AmazonWebServicesAccount.Value)
                    {
                        // Indexing an ILookup with a key it lacks yields an empty sequence, so a
                        // template that no variable uses adds nothing here.
                        accountValues.AddRange(variableValues[template.Id]);
                        // The default is appended after the variable values, and duplicates are
                        // kept. For example, two variables set to "Accounts-1" and "Accounts-2"
                        // plus a default of "Accounts-1" give three entries. Duplicates are
                        // harmless because the list is only used in a Contains filter.
                        AddResourceTemplateDefaultValue(accountValues, template);
                    }
                    else if (controlType == ControlType.Certificate.Value)
                    {
                        certificateValues.AddRange(variableValues[template.Id]);
                        AddResourceTemplateDefaultValue(certificateValues, template);
                    }
                    else if (controlType == ControlType.WorkerPool.Value)
                    {
                        workerPoolValues.AddRange(variableValues[template.Id]);
                        AddResourceTemplateDefaultValue(workerPoolValues, template);
                    }
                }
            }

            return (accountValues, certificateValues, workerPoolValues);
        }

        static void AddResourceTemplateDefaultValue(List<string> values, ActionTemplateParameter template)
        {
            // The default is read only when the template reports having one.
            if (template.HasDefault)
            {
                values.Add(template.DefaultValue.Value);
            }
        }

        async Task<Dictionary<AccountId, string>> LoadAccountNames(
            SpaceId spaceId, 
            IReadOnlyCollection<string> accountValues,
            CancellationToken cancellationToken)
        {
            // Searches across all space partitions, but the Where clause still limits matches to
            // spaceId. A resource bound from another space is therefore filtered out instead of
            // raising an error, and the UI can mark it as missing.
            var accounts = await accountDocumentStore
                .ForAllSpacePartitions(DoNotThrowForResourcesFromAnotherSpaceExplanation)
                .ApplyChecksToResultsOnly(DoNotThrowIfNoPermissionOrMissingExplanation)
                .Query()
                .Where(a => a.SpaceId == spaceId && accountValues.Contains(a.Id))
                .Select(a => new { a.Id, a.Name })
                .ToArrayAsync(cancellationToken);
            
            // Keys are built from the documents that were found, not from the requested IDs. A
            // requested account that is missing or filtered out therefore has no entry.
            return accounts.ToDictionary(a => a.Id.ToAccountId(), a => a.Name);
        }

        async Task<Dictionary<CertificateId, string>> LoadCertificateNames(
            SpaceId spaceId, 
            IReadOnlyCollection<string> certificateValues,
            CancellationToken cancellationToken)
        {
            // This follows the same pattern as the account query: every partition is searched, and
            // the Where clause narrows the results to spaceId and the collected certificate IDs.
            var certificates = await certificateDocumentStore
                .ForAllSpacePartitions(DoNotThrowForResourcesFromAnotherSpaceExplanation)
                .ApplyChecksToResultsOnly(DoNotThrowIfNoPermissionOrMissingExplanation)
                .Query()
                .Where(a => a.SpaceId == spaceId && certificateValues.Contains(a.Id))
                .Select(a => new { a.Id, a.Name })
                .ToArrayAsync(cancellationToken);
            
            return certificates.ToDictionary(c => c.Id.ToCertificateId(), c => c.Name);
        }

        async Task<Dictionary<WorkerPoolId, WorkerPoolResource>> LoadWorkerPools(
            SpaceId spaceId,
            IReadOnlyCollection<string> workerPoolValues, 
            CancellationToken cancellationToken)
        {
            // Whole worker pool documents are loaded without a projection, because
            // ToWorkerPoolResource maps more than the name into the returned resource.
            var workerPools = await workerPoolDocumentStore
                .ForAllSpacePartitions(DoNotThrowForResourcesFromAnotherSpaceExplanation)
                .ApplyChecksToResultsOnly(DoNotThrowIfNoPermissionOrMissingExplanation)
                .Query()
                .Where(a => a.SpaceId == spaceId && workerPoolValues.Contains(a.Id))
                .ToArrayAsync(cancellationToken);
            
            // Each document is mapped to a WorkerPoolResource first, and then keyed by that
            // resource's Id converted to a WorkerPoolId.
            return workerPools.Select(w => w.ToWorkerPoolResource()).ToDictionary(w => w.Id.ToWorkerPoolId());
        }
    }
}
