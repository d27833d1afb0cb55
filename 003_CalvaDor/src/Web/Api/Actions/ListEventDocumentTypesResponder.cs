/*
 * Lists auditable document types by scanning the assembly that holds User for concrete DocumentMap
 * subclasses in namespaces starting with Octopus.Core.Model. Types whose
 * DocumentTypeAuditFilterAttribute is present but disabled are skipped. Each remaining map is
 * instantiated to read its table name and id prefix. The results are sorted by table name and
 * returned as JSON, with the table name split into words as the display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nevermore.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class ListEventDocumentTypesResponder : CustomQueryResponder<ListEventDocumentTypesResponder>
    {
        private static readonly OctopusJsonRegistration<IEnumerable<DocumentTypeDocument>> resultRegistration = RegisterReturnedResponse<IEnumerable<DocumentTypeDocument>>();

        protected override Permission ActionLevelPermission => Permission.Unauthenticated;

        protected override IResponseProvider ExecuteRegistered()
        {
            var documentTypes = typeof(User).Assembly
                .GetTypes()
                .Where(type => typeof(DocumentMap).IsAssignableFrom(type) && type.Namespace.StartsWith("Octopus.Core.Model") && !type.IsAbstract)
                .Select(type => new {type, attr = type.GetCustomAttribute<DocumentTypeAuditFilterAttribute>()})
                .Where(a => a.attr == null || a.attr.Enabled)
                .Select(a => new {type = a.type, key = a.attr?.Key})
                .Select(type => new {type, mapInstance = (DocumentMap) Activator.CreateInstance(type.type)})
                .Select(a => new {a, key = a.type.key ?? a.mapInstance.IdPrefix})
                .OrderBy(a => a.a.mapInstance.TableName)
                .Select(a => new DocumentTypeDocument
                {
                    Id = a.key,
                    Name = a.a.mapInstance.TableName.SplitPascalCase()
                });


            return resultRegistration.ReturnOctopusJson(this, documentTypes.ToList());
        }
    }
}
