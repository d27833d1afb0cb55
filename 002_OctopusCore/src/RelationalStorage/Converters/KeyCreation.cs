/*
 * Builds primary-key values for persisted documents from a numeric sequence value and a table
 * name. The key's CLR type decides the form: string-backed tiny types, the two runbook identifier
 * types and plain strings get "prefix-number" text, int tiny types wrap the number itself, and
 * Guid tiny types ignore the number and take a fresh sequential Guid. GetPrefixFor supplies the
 * prefix, using fixed names for a few document types and otherwise the table name plus "s".
 * IsSupportedFor returns false for three document families and true for all others.
 */
using System;
using Octopus.Core.Model.Lifecycles;
using System.Runtime.CompilerServices;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.ApprovalPolicy;
using Octopus.Core.Model.AutoDeployQueueItem;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Packages;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.HostServices.Model.Environments;
using CalvaDor.Extensibility.Results;
using Octopus.TinyTypes;

namespace Octopus.Core.RelationalStorage.Converters
{
    public static class KeyCreation
    {

        public static bool IsSupportedFor<TDocument>() where TDocument : ICanBePersisted
        {
            return IsSupportedFor(typeof(TDocument));
        }
        
        /// <summary>
        /// The checks use assignability, so subclasses of the three listed types are also reported
        /// as unsupported; any other type returns true.
        /// </summary>
        public static bool IsSupportedFor(Type documentType)
        {
            bool returnVal;
            if (documentType.IsAssignableTo(typeof(DeploymentSettings)))
            {
                returnVal = false;
            }
            else if (documentType.IsAssignableTo(typeof(DeploymentProcess)))
            {
                returnVal = false;
            }
            else if (documentType.IsAssignableTo(typeof(VariableSet)))
            {
                returnVal = false;
            }
            else
            {
                returnVal = true;
            }

            return returnVal;
        }
        
        public static TKey CreateKeyFor<TDocument, TKey>(long key, string tableName) where TDocument : ICanBePersisted
        {
            return (TKey)CreateKeyFor(typeof(TDocument), typeof(TKey), key, tableName);
        }

        /// <summary>
        /// Branches are tried in order and the first match wins. Example: a string-backed tiny type
        /// key for a document with no special prefix, table "Project" and key 42 becomes
        /// "Projects-42".
        /// </summary>
        public static object CreateKeyFor(Type documentType, Type keyType, long key, string tableName)
        {
            if (keyType.IsAssignableTo(typeof(TinyType<string>)))
            {
                // A null result from Create is turned into an InvalidOperationException.
                return TinyType<string>.Create(keyType, $"{GetPrefixFor(documentType, tableName)}-{key}") ?? throw new InvalidOperationException($"Unable to create {keyType}");
            }

            if (keyType.IsAssignableTo(typeof(RunbookIdentifier)))
            {
                // Any RunbookIdentifier key is produced as a RunbookDatabaseId holding the
                // prefixed text.
                return new RunbookDatabaseId($"{GetPrefixFor(documentType, tableName)}-{key}");
            }
            
            if (keyType.IsAssignableTo(typeof(TinyType<int>)))
            {
                // No prefix is used here: the raw number is narrowed to int and wrapped.
                return TinyType<int>.Create(keyType, (int)key) ?? throw new InvalidOperationException($"Unable to create {keyType}");
            }

            if (keyType.IsAssignableTo(typeof(RunbookProcessIdentifier)))
            {
                return new RunbookProcessDatabaseId($"{GetPrefixFor(documentType, tableName)}-{key}");
            }

            if (keyType == typeof(string))
            {
                return $"{GetPrefixFor(documentType, tableName)}-{key}";
            }

            if (keyType.IsAssignableTo(typeof(TinyType<Guid>)))
            {
                // The key and table name are not used for Guid keys; each call returns a new
                // sequential Guid.
                return TinyType<Guid>.Create(keyType, new SequentialGuidValueGenerator().Next()) ?? throw new InvalidOperationException($"Unable to create {keyType}");
            }

            // Key types outside the branches above, such as long or a plain Guid, throw.
            throw new NotImplementedException($"{nameof(CreateKeyFor)}<{documentType}, {keyType}> not implemented");
        }

        public static string GetPrefixFor<TDocument>(string tableName) where TDocument : ICanBePersisted
        {
            return GetPrefixFor(typeof(TDocument), tableName);
        }

        /// <summary>
        /// The fixed prefixes below also apply to subclasses of the listed types, because the
        /// checks use assignability, and they are tried in order.
        /// </summary>
        public static string GetPrefixFor(Type documentType, string tableName)
        {
            if (documentType.IsAssignableTo(typeof(AutoDeployQueueItem)))
            {
                return "AutoDeployQueueItem";
            }

            if (documentType.IsAssignableTo(typeof(DeploymentEnvironmentBase)))
            {
                return "Environments";
            }

            if (documentType.IsAssignableTo(typeof(CalvaDorInstallationHistory)))
            {
                return "CalvaDorInstallationHistories";
            }

            if (documentType.IsAssignableTo(typeof(BuildInformationPersistenceModel)))
            {
                return "BuildInformation";
            }

            if (documentType.IsAssignableTo(typeof(MachinePolicy)))
            {
                return "MachinePolicies";
            }

            if (documentType.IsAssignableTo(typeof(KubernetesExecutionSensitiveValues)))
            {
                return "KubernetesExecutionSensitiveValues";
            }

            if (documentType.IsAssignableTo(typeof(ApprovalPolicy)))
            {
                return "ApprovalPolicies";
            }

            // Default prefix is the table name with "s" appended, e.g. table "Release" gives
            // "Releases".
            return tableName + "s";
        }
    }
}
