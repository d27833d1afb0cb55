/*
 * For actions on controllers assignable to ExtensibilityController<> or
 * SpaceScopedExtensibilityController<>, sets the operation id, summary, description and tag from
 * the matching endpoint registration. The declaring type's first generic argument is the action
 * type. That type is looked up across the registrations of every injected RegistersEndpoints, and
 * the id is built from the HTTP method and the action's name.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.OpenApi;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Web.Controllers.LegacyExtensibility;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    [Obsolete("Once all extensions use command/request payloads, this filter should no longer be necessary.")]
    public class SpecifyDefaultOperationIdForExtensionsFilter : IOperationFilter
    {
        private readonly IEnumerable<RegistersEndpoints> registrations;

        public SpecifyDefaultOperationIdForExtensionsFilter(IEnumerable<RegistersEndpoints> registrations)
        {
            this.registrations = registrations;
        }
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            if (context.MethodInfo.DeclaringType is not null)
            {
                var classIsExtension = context.MethodInfo.DeclaringType.IsAssignableToOpenGeneric(typeof(ExtensibilityController<>)) ||
                                       context.MethodInfo.DeclaringType.IsAssignableToOpenGeneric(typeof(SpaceScopedExtensibilityController<>));
                if (classIsExtension)
                {
                    var actionType = context.MethodInfo.DeclaringType.GetGenericArguments().First();
                    // First throws when no registration has this action type. The lookup uses the
                    // type before any wrapper is unwrapped.
                    var registration = registrations
                        .SelectMany(r => r.Registrations)
                        .First(x => x.ActionType == actionType);

                    // An action wrapped in AccountDetailsEndpointWrapper<T> is named after its
                    // inner type T.
                    if (actionType.IsAssignableToOpenGeneric(typeof(AccountDetailsEndpointWrapper<>)))
                    {
                        actionType = actionType.GetGenericArguments().First();
                    }

                    // A missing HTTP method falls back to get.
                    var operationType = context.ApiDescription.HttpMethod?.ToLowerInvariant() ?? "get";
                    // Example: POST with CreateWidgetAction gives postCreateWidget. Every
                    // occurrence of Action in the name is removed, not only a suffix.
                    operation.OperationId = operationType + actionType.Name.Replace("Action", string.Empty);
                    operation.Summary = registration.Description;
                    operation.Description = registration.Description;
                    if (registration.Tag is not null)
                    {
                        // This replaces all existing tags with the registration's tag; without a
                        // tag, the existing tags stay.
                        operation.Tags = new HashSet<OpenApiTagReference> { new (registration.Tag, null, null) };
                    }
                }
            }
        }
    }
}
