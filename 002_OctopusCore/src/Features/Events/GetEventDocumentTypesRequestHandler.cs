/*
 * Lists the document types that audit events can be filtered by. Handle takes the entity type from
 * each configuration class in DocumentTypeExtensionMethods.EntityTypeConfigurations, filters the
 * types with ShouldInclude, and gives each an Id and a display name. A fixed extra entry is then
 * added, duplicate Ids are dropped, and the rest is sorted by name and mapped to resources. Types
 * that supply their own filter keys get them through a generic method invoked by reflection from
 * the cached MethodInfo.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Extensions;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Data.Model.Configuration;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Events
{
    public partial class GetEventDocumentTypesRequestHandler : IHandleRequest<GetEventDocumentTypesRequest, GetEventDocumentTypesResponse>
    {
        /// <summary>
        /// Resolved once, when the type is initialised: the non-public static parameterless
        /// overload of this name, which is generic and is closed over an entity type by the wrapper
        /// below.
        /// </summary>
        static readonly MethodInfo GetAuditFilterDocumentTypeKeysMethodInfo = typeof(GetEventDocumentTypesRequestHandler)
            .GetMethod(nameof(GetAuditFilterDocumentTypeKeysForEfType), BindingFlags.NonPublic | BindingFlags.Static, Type.EmptyTypes);

        static string[] GetAuditFilterDocumentTypeKeysForEfType(Type entityType)
            => (string[])GetAuditFilterDocumentTypeKeysMethodInfo.MakeGenericMethod(entityType).Invoke(null, Array.Empty<object>());

        public async Task<GetEventDocumentTypesResponse> Handle(GetEventDocumentTypesRequest request, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            var documentTypes = DocumentTypeExtensionMethods.EntityTypeConfigurations
                .Select(configType => configType.GetInterface("IEntityTypeConfiguration`1").GenericTypeArguments.First())
                .Where(ShouldInclude)
                .Select(type =>
                {
                    var auditNameAttribute = type.GetCustomAttribute<AuditNameAttribute>();
                    var tableName = TableName.For(type);

                    // Types implementing IContributeAuditFilterDocumentTypes may map to several
                    // keys, joined into one comma-separated Id; all other types get the single key
                    // prefix that KeyCreation derives from the type and its table name.
                    var typeKey = type.IsAssignableTo(typeof(IContributeAuditFilterDocumentTypes))
                        ? string.Join(',', GetAuditFilterDocumentTypeKeysForEfType(type))
                        : KeyCreation.GetPrefixFor(type, tableName);

                    return new DocumentTypeDocument
                    {
                        Id = typeKey,
                        Name = auditNameAttribute != null ? auditNameAttribute.Name : tableName.SplitPascalCase()
                    };
                })
                .Concat(DocumentTypesInOtherNamespaces())
                .DistinctBy(doc => doc.Id)
                .OrderBy(doc => doc.Name)
                .ToList()
                .Select(ToDocumentTypeResource);

            return new GetEventDocumentTypesResponse(documentTypes.ToList());
        }

        static DocumentTypeDocument[] DocumentTypesInOtherNamespaces()
        {
            return new[]
            {
                new DocumentTypeDocument { Id = "ProcessExecutions", Name = "Process Execution" }
            };
        }

        static bool ShouldInclude(Type type)
        {
            // Checks run in order: an explicit exclusion marker, then configuration documents
            // other than ExtensionConfiguration, then a namespace that must be non-empty and start
            // with Octopus.Core.Model.
            if (typeof(IAmExcludedFromAuditFilterDocumentTypes).IsAssignableFrom(type))
                return false;

            if (type.IsAssignableTo(typeof(IConfigurationDocument)) && type != typeof(ExtensionConfiguration))
                return false;

            return !string.IsNullOrEmpty(type.Namespace) && type.Namespace.StartsWith("Octopus.Core.Model");
        }

        static Resources.DocumentTypeResource ToDocumentTypeResource(DocumentTypeDocument source) => new()
        {
            Id = source.Id,
            Name = source.Name
        };
    }
}
