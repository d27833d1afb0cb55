/*
 * Drops an operation's request body when the action's command or request message has nothing left
 * for the body to carry. That is the case when every property matches an operation parameter by
 * name, ignoring case, or when the only unmatched properties are named SpaceId. When the body is
 * dropped, any component schema it referenced is also removed from the schema repository.
 */
using System.Reflection;
using Autofac;
using Microsoft.OpenApi;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger;

class RemovePayloadBodiesWhenAllPropertiesAreAlreadySatisfiedFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        if (operation.RequestBody is null)
        {
            return;
        }

        // Only one action parameter may close ICommand<,> or IRequest<,>: SingleOrDefault throws
        // if there are two, and if there are none the operation is left alone.
        var message = context.MethodInfo.GetParameters().Select(p => p.ParameterType).Where(t => t.IsClosedTypeOf(typeof(ICommand<,>)) || t.IsClosedTypeOf(typeof(IRequest<,>))).SingleOrDefault();
        if (message is null)
        {
            return;
        }

        // Properties not matched by any operation parameter are the ones only the body can carry.
        // When Parameters is null, every property counts as body-only, so the body is kept.
        var payloadSpecifiedProperties = message.GetProperties()
            .Where(p => operation.Parameters == null
                        || operation.Parameters.Where(param => IsMatching(param, p.Name)).None())
            .ToArray();

        // Example: a message with Id and SpaceId plus a route parameter id leaves only SpaceId
        // unmatched, so the body is removed.
        if (payloadSpecifiedProperties.None() || payloadSpecifiedProperties.All(x => x.Name.Equals("SpaceId", StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var mediaType in operation.RequestBody.Content?.Values ?? [])
            {
                // Remove the schema because it's no longer used
                if (mediaType.Schema is OpenApiSchemaReference schemaReference &&
                    schemaReference?.Reference?.Id is { } schemaReferenceId)
                {
                    context.SchemaRepository.Schemas.Remove(schemaReferenceId);
                }
            }

            operation.RequestBody = null;
        }
    }

    /// <summary>
    /// The key lookup is case-sensitive, so only a property named exactly SpaceId also matches a
    /// parameter called SpaceIdentifier.
    /// </summary>
    private readonly Dictionary<string, string[]> synonymRouteTokens = new()
    {
        { "SpaceId", ["SpaceId", "SpaceIdentifier"] }
    };

    private bool IsMatching(IOpenApiParameter parameter, string payloadPropertyName)
    {
        if (synonymRouteTokens.TryGetValue(payloadPropertyName, out var synonyms))
        {
            return synonyms.Any(synonym => parameter.Name != null && parameter.Name.Equals(synonym, StringComparison.InvariantCultureIgnoreCase));
        }

        return parameter.Name != null && parameter.Name.Equals(payloadPropertyName, StringComparison.InvariantCultureIgnoreCase);
    }
}
