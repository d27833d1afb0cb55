using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Octopus.Core.Accounts;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    class FixAccountTypesSchemaFilter : IDocumentFilter
    {
        readonly AccountTypeRegistry accountTypeRegistry;

        public FixAccountTypesSchemaFilter(AccountTypeRegistry accountTypeRegistry)
        {
            this.accountTypeRegistry = accountTypeRegistry;
        }

        public void Apply(OpenApiDocument swaggerDoc,
            DocumentFilterContext context)
        {
            RunAccounthackToWorkAroundUsChangingTheJsonShapeInTheJsonConverter(context.SchemaRepository);
        }

        void RunAccounthackToWorkAroundUsChangingTheJsonShapeInTheJsonConverter(SchemaRepository schemaRepository)
        {
            // Yeah, yeah. We should split up the account types so the json converter doesn't have to do this sort of horror show
            // I hate the way Octopus does json conversion. I hate it. One day it'll all be automatic, but it isn't today
            var accountResourceSchema = schemaRepository.Schemas["AccountResource"];
            var accountResourcePropertiesSchema = accountResourceSchema.Properties;
            if (accountResourcePropertiesSchema is not null)
            {
                // Details is removed and the AccountType component replaced by an inline enum, so
                // the published shape follows the JSON converter rather than the class.
                accountResourcePropertiesSchema.Remove("Details");
                schemaRepository.Schemas.Remove("AccountType");
                accountResourcePropertiesSchema["AccountType"] = CreateAccountTypeSchema();
            }
        }

        OpenApiSchema CreateAccountTypeSchema()
        {
            // Every registered account type plus None, ordered case-insensitively, so the list is
            // stable whatever the provider registration order.
            return new OpenApiSchema
            {
                Type = JsonSchemaType.String,
                Enum = accountTypeRegistry.GetAllTypeProviders()
                    .Select(p => p.AccountType)
                    .Concat(AccountType.None.ToEnumerable())
                    .Select(v => v.Value)
                    .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                    .Select(x => JsonValue.Create(x))
                    .Cast<JsonNode>()
                    .ToList(),
                ReadOnly = true
            };
        }
    }
}
