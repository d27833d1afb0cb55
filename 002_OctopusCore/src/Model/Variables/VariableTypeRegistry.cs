/*
 * Keeps a lookup from each variable type to its provider, merging six built-in providers with the
 * ones injected at construction. Resolve checks a type name against the registered keys,
 * GetDocumentType reports which document kind, if any, a type refers to, and
 * GetVariableTypesForDocument filters every type by that kind. The lists are merged once in the
 * constructor, and later calls only read the resulting dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Accounts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables
{
    public class VariableTypeRegistry : IVariableTypeRegistry
    {
        /// <summary>
        /// Static and shared by all instances; four of these providers are nested below and two
        /// come from the account variables namespace.
        /// </summary>
        private static readonly IEnumerable<IVariableTypeProvider> BuiltInProviders = new IVariableTypeProvider[]
        {
            new StringVariableTypeProvider(),
            new SensitiveVariableTypeProvider(),
            new CertificateVariableTypeProvider(),
            new WorkerPoolVariableTypeProvider(),
            new Octopus.Core.Accounts.AccountVariables.UsernamePasswordVariableTypeProvider(),
            new Octopus.Core.Accounts.AccountVariables.GenericOidcVariableTypeProvider()
        };

        private readonly Dictionary<VariableType, IVariableTypeProvider> variableTypeProviders;

        public VariableTypeRegistry(
            IEnumerable<IVariableTypeProvider> customVariableTypeProviders)
        {
            // ToDictionary throws ArgumentException when two providers report the same
            // VariableType, so a custom provider cannot replace a built-in one and a duplicate
            // stops construction.
            variableTypeProviders = BuiltInProviders.Concat(customVariableTypeProviders).ToDictionary(t => t.VariableType);
        }

        public VariableType Resolve(string type)
        {
            // Null, empty or whitespace-only input such as " " is rejected before any VariableType
            // is built.
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ArgumentException($"'{type}' cannot be null or white space.", nameof(type));
            }

            var typedType = new VariableType(type);
            // The match uses VariableType equality against the registered keys; an unregistered
            // name such as "Foo" finds nothing and leads to the DomainException below.
            var matchedType = GetAllVariableTypes().FirstOrDefault(x => x == typedType);

            if (matchedType == null)
                throw new DomainException($"Invalid Variable Type {type}.");

            return matchedType;
        }

        public DocumentType? GetDocumentType(VariableType variableType)
        {
            // A null result means the type is registered but refers to no document. An
            // unregistered type makes the indexer throw, and that error is wrapped with a message
            // naming the type.
            try
            {
                return variableTypeProviders[variableType].DocumentType;
            }
            catch (Exception ex)
            {
                throw new Exception($"Couldn't get DocumentType for VariableType: '{variableType.Value}'. Please make sure there is an IVariableTypeProvider for '{variableType.Value}' and is registered on the container.", ex);
            }
        }

        public IEnumerable<VariableType> GetVariableTypesForDocument(DocumentType documentType)
        {
            // The query is lazy and calls GetDocumentType for each key on every enumeration. A
            // null documentType matches the types with no document, for example String and
            // Sensitive.
            return GetAllVariableTypes().Where(v => GetDocumentType(v) == documentType);
        }

        public IEnumerable<VariableType> GetAllVariableTypes()
        {
            // Returns the dictionary's key collection directly rather than a copy.
            return variableTypeProviders.Keys;
        }

        class StringVariableTypeProvider : IVariableTypeProvider
        {
            /// <summary>
            /// Plain string values refer to no document, so DocumentType is null.
            /// </summary>
            public VariableType VariableType => VariableType.String;
            public DocumentType? DocumentType => null;
        }

        class SensitiveVariableTypeProvider : IVariableTypeProvider
        {
            public VariableType VariableType => VariableType.Sensitive;
            public DocumentType? DocumentType => null;
        }

        class CertificateVariableTypeProvider : IVariableTypeProvider
        {
            public VariableType VariableType => VariableType.Certificate;
            /// <summary>
            /// Certificate variables point at certificate documents, which
            /// GetVariableTypesForDocument uses to find them.
            /// </summary>
            public DocumentType? DocumentType => CalvaDor.Extensibility.Sashimi.Server.Contracts.DocumentType.Certificates;
        }

        class WorkerPoolVariableTypeProvider : IVariableTypeProvider
        {
            public VariableType VariableType => VariableType.WorkerPool;
            public DocumentType? DocumentType => CalvaDor.Extensibility.Sashimi.Server.Contracts.DocumentType.WorkerPool;
        }
    }
}
