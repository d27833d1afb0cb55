using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autofac.Features.Indexed;
using Nancy;
using Nancy.Responses.Negotiation;
using Nancy.Routing;
using Nancy.Security;
using Nito.Comparers;
using Octopus.Core.Extensions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Spaces;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Swagger
{
    public class OpenApiMetadataProvider : IRouteMetadataProvider
    {
        public Type GetMetadataType(INancyModule module, RouteDescription routeDescription)
        {
            // .GetRouteMetadata can be called by Default Metadata Modules (Swagger/HTML/RDF)
            // You can return a type for strong metadata as well
            return typeof(OpenApiMetadata);
        }

        public object? GetMetadata(INancyModule module, RouteDescription routeDescription)
        {
            // The description of the API
            // .GetRouteMetadata can be called by Default Metadata Modules (Swagger/HTML/RDF)
            // You can return metadata anonymously, but recommended to return a concrete type
            var metadata = new OpenApiMetadata();
            var moduleType = module.GetType().Name;
            // The tag groups routes by module, for example a module type named ProjectsNancyModule
            // gets the tag "Projects".
            metadata.Tag = moduleType.EndsWith("NancyModule") ? moduleType.CutOffEnd("NancyModule".Length) : moduleType;

            if (module is OctopusNancyModule octopusNancyModule)
            {

                // This property indicates whether or not this route should be ignored when
                // scanning for routes to be included in the Swagger definition.
                metadata.Ignore = false;

                // GetOperation Doesn't worry about static vs dynamic route registration.
                // It doesn't even look at the method (e.g. POST/GET/PUT)
                // because we're interested in the descriptor.
                //
                // The type param given when registering an operation is assigned to a function named ResponseDescriptorFactory
                // which creates instances of that type.
                //
                // There's two types of Response Descriptors
                // o Dynamic  : e.g. RepositoryResponderDescriptor, and the code wires up 'where' the methods are *at runtime*.
                // o Static   : The 'where' is well known.
                //
                var operation = octopusNancyModule.GetOperation(routeDescription.Method, routeDescription.Path);

                // You can use these in your swagger definitions to generate summaries/descriptions
                // but you have to use Static Scanning .. 
                var descriptor = operation?.ResponseDescriptorFactory();
                if (descriptor == null)
                {
                    // Without a registered operation there is nothing to describe, so the route is left out.
                    metadata.Ignore = true;
                    return metadata;
                }
                    
                // Get the OpenAPI info
                if (descriptor is IHaveDescription openApi)
                {
                    metadata.Description = openApi.Description;
                }
                
                if (descriptor is IHaveRules haveRules)
                {
                    // Determine whether endpoints require authentication
                    metadata.NeedsAuthorization = haveRules.Rules.Any(r => r is AuthenticatedRule);
                }

                // We can use the response Descriptor's converter to extract all the POST/PUT endpoints.
                var resourceName = "resource";
                var resourceTypes = new List<Type>();
                if (descriptor is ModelResponseDescriptor mrd)
                {
                    if (mrd.ResourceTypes.Any())
                    {
                        resourceTypes.AddRange(mrd.ResourceTypes);
                        // The first resource type names the resource in summaries and parameter
                        // descriptions; all types still produce responses.
                        resourceName = mrd.ResourceTypes.First().Name;    
                    }
                }

                // Start of the description of a request
                var friendlyId = SchemaRegistry.FriendlyId(descriptor.GetType(), true)
                    .Replace("CalvaDor.Web.Infrastructure.Api.", "")
                    .Replace("Octopus.Core.Model.", "")
                    .Replace("Octopus.Core.Resources.", "");

                // The space ID path parameter is added only when the module is space scoped and
                // the route pattern actually captures that named group, so routes on a
                // space-scoped module that omit the group keep the plain descriptor name.
                if (octopusNancyModule.IsSpaceScoped && routeDescription.Path.Contains($"(?<{SpaceRoutingParameters.BaseSpaceIdParameterName}>"))
                {
                    // The suffix keeps the space-scoped and unscoped registrations of the same
                    // descriptor apart; without it both would share one descriptor name.
                    friendlyId += "_Spaces";
                    metadata.AddPathParameter(SpaceRoutingParameters.BaseSpaceIdParameterName, "ID of the space", typeof(string));
                }
                metadata.Descriptor = friendlyId;
                
                
                // Convention handling wins; static responder scanning runs only when no known
                // descriptor interface matched, so a route never gets both sets of parameters and
                // responses.
                if (!ExtractDataBasedOnConventions(metadata, descriptor, resourceName, resourceTypes))
                {
                    ExtractStaticInfo(metadata, descriptor);
                }
                
                return metadata;
            }

            // Routes on other module types keep the default Ignore value of true and are left out.
            return metadata;
        }

        /// <summary>
        /// Static Descriptors are registered against 'Handler Methods'
        /// So we traverse the Response Descriptor type and it's inheritance looking for static members.
        /// Some types may have been registered in Dynamic fashion before we get here.
        /// </summary>
        /// <param name="metadata"></param>
        /// <param name="descriptor"></param>
        private static void ExtractStaticInfo(OpenApiMetadata metadata, IResponseDescriptor descriptor)
        {
            var responders = GetStaticResponders(descriptor.GetResponderType());
            //extract data from responders and descriptors
            foreach (var parameter in 
                responders
                    .SelectMany(sr => ((dynamic)sr).UsedParameters as IEnumerable<IResponderParameter> ?? new IResponderParameter[0])
                    .Distinct(EqualityComparerBuilder.For<IResponderParameter>().EquateBy(p => p.Name)))
            {
                metadata.AddPathParameter(parameter.Name, parameter.Description, parameter.Type);
            }

            foreach (var response in 
                responders
                    .SelectMany(sr => ((dynamic)sr).Responses as IEnumerable<BaseResponseRegistration> ?? new BaseResponseRegistration[0])
                    .Distinct(EqualityComparerBuilder.For<BaseResponseRegistration>().EquateBy(r=>r.StatusCode).ThenEquateBy(r=>r.Description)).ToLookup(r=>r.StatusCode))
            {
                // Several distinct responses share this status code. Their descriptions are joined
                // one per line, and their types and content types are left off because one status
                // entry can carry only one of each.
                if (response.Skip(1).Any())
                {
                    var description = string.Join("\r\n", response.Select(r => r.Description));
                    metadata.AddResponse(response.Key, description);
                }
                else
                {
                    var singleResponse = response.First();
                    metadata.AddResponse(singleResponse.StatusCode, singleResponse.Description, singleResponse.Type, singleResponse.ContentTypes);
                }
            }
        }

        static IEnumerable<object> GetStaticResponders(Type? type)
        {
            // This method dynamically looks up the Responder classes to find 
            // responders associated with static handlers, and you can use this to detail 
            // what parameters and responses can be returned.
            if (type != null)
            {
                if (type == typeof(object))
                {
                    yield break; // we can't navigate down the type heirarchy on object, as it would call itself infinitely.
                }

                // Static members are only populated once the type initializer has run; reading
                // them through the wrapper before that could see them still unset.
                RuntimeHelpers.RunClassConstructor(type.TypeHandle); //ensure static constructor gets run
                yield return new StaticMembersDynamicWrapper(type);

                if (type.BaseType != null)
                {
                    // Recurses up the base type chain; ordering is most derived first, which
                    // decides which duplicate survives the Distinct calls above.
                    foreach (var item in GetStaticResponders(type.BaseType)) //check in parent classes
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the descriptor type matches one of the CRUD or list interfaces and the
        /// metadata has been filled by convention. Checks run in order and the first match wins, so
        /// a descriptor implementing several interfaces is described by the earliest one.
        /// </summary>
        private static bool ExtractDataBasedOnConventions(OpenApiMetadata metadata, IResponseDescriptor descriptor, string resourceName, List<Type> resourceTypes)
        {
            var descriptorType = descriptor.GetType();
            if (typeof(ILoadByIdOrSlugResponseDescriptor).IsAssignableFrom(descriptorType))
            {
                metadata.AddPathParameter("idOrSlug", $"ID or slug of the {resourceName} to load", typeof(string));
                foreach (var resourceType in resourceTypes)
                {
                    metadata.AddResponse(HttpStatusCode.OK, $"Load {resourceType.Name} by ID or slug", resourceType);
                }
                metadata.Summary = $"Get a {resourceName} by ID or slug";
                return true;
            }
            else if (typeof(ILoadResponseDescriptor).IsAssignableFrom(descriptorType))
            {
                metadata.AddPathParameter("id", $"ID of the {resourceName} to load", typeof(string));
                foreach (var resourceType in resourceTypes)
                {
                    metadata.AddResponse(HttpStatusCode.OK, $"Load {resourceType.Name} by ID", resourceType);
                }
                metadata.Summary = $"Get a {resourceName} by ID";
                return true;
            }
            else if (typeof(ICreateResponseDescriptor).IsAssignableFrom(descriptorType))
            {
                // Create and modify take the first resource type as the body; with no resource
                // types this First call throws, unlike the load and list branches, which simply
                // add no responses.
                metadata.BodyType = resourceTypes.First();
                metadata.AddResponse(HttpStatusCode.Created, $"{resourceName} Created", resourceTypes.First());
                metadata.Summary = $"Create a {resourceName}";
                return true;
            }
            else if (typeof(IDeleteOnBackground).IsAssignableFrom(descriptorType))
            {
                metadata.AddPathParameter("id", $"ID of the {resourceName} to delete", typeof(string));
                // Deletes run in the background, so the response body is the task resource that
                // tracks the deletion, not the deleted resource.
                metadata.AddResponse(HttpStatusCode.OK, $"{resourceName} Deleted", typeof(Core.Resources.TaskResource));
                metadata.Summary = $"Delete a {resourceName} by ID";
                return true;
            }
            else if (typeof(IModifyResponseDescriptor).IsAssignableFrom(descriptorType))
            {
                metadata.AddPathParameter("id", $"ID of the {resourceName} to modify", typeof(string));
                metadata.BodyType = resourceTypes.First();
                metadata.AddResponse(HttpStatusCode.OK, $"{resourceName} Modified", resourceTypes.First());
                metadata.Summary = $"Modify a {resourceName} by ID";
                return true;
            }
            else if (typeof(IIndexResponseDescriptor).IsAssignableFrom(descriptorType) || typeof(IChildIndexResponseDescriptor).IsAssignableFrom(descriptorType))
            {
                metadata.AddQueryParameter("skip", "Number of items to skip", typeof(int), false);
                metadata.AddQueryParameter("take", "Number of items to take", typeof(int), false);
                foreach (var resourceType in resourceTypes)
                {
                    // Paged lists wrap each resource type in a collection type, one OK response
                    // per resource type; skip and take are optional query parameters.
                    var type = typeof(Data.Resources.ResourceCollection<>).MakeGenericType(resourceType);
                    metadata.AddResponse(HttpStatusCode.OK, $"Load {resourceType.Name} collection", type);
                }
                // With no resource types the summary falls back to pluralising the default name
                // "resource".
                metadata.Summary = $"Get a list of {Humanize.Plural(resourceName, 2)}";
                return true;
            }
            else if (typeof(IListAll).IsAssignableFrom(descriptorType))
            {
                foreach (var resourceType in resourceTypes)
                {
                    var type = typeof(List<>).MakeGenericType(resourceType);
                    metadata.AddResponse(HttpStatusCode.OK, $"Load all {resourceType.Name}", type);
                }
                metadata.Summary = $"Get a list of {Humanize.Plural(resourceName, 2)}";
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// This takes a type, and gives dynamic access to its public static properties and methods.
    /// </summary>
    public class StaticMembersDynamicWrapper : DynamicObject
    {
        private Type type;

        public StaticMembersDynamicWrapper(Type type)
        {
            this.type = type;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            // if it's a property
            var p = type.GetProperty(binder.Name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
            if (p != null)
            {
                // Returning false instead lets the dynamic call site raise its usual missing
                // member error.
                result = p.GetValue(null);
                return true;
            }

            result = null;
            return false;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
        {
            // if it's a method
            var m = type.GetMethod(binder.Name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy,
                null, args.Select(a => a.GetType()).ToArray(), null);
            if (m != null)
            {
                result = m.Invoke(null, args);
                return true;
            }

            result = null;
            return false;
        }
    }
}
