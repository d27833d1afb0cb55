/*
 * Binds an incoming HTTP request to a top-level API contract object for ASP.NET Core MVC.
 * BindModelAsync builds the base object from the JSON body, or creates a blank instance for file
 * uploads. It then overwrites properties from the query string and after that from the route
 * values, fills in a SpaceId from the space identifier or the default space, and finally attaches
 * uploaded files. Scalar values are converted with a TinyType's type converter, or with
 * AmazingConverter backed by a generated one-property container type; collections are converted
 * element by element into a typed array. Serializer errors go into ModelState, any exception turns
 * into a failed binding, and every property set clears earlier ModelState errors for that property
 * name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Http;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Serialization.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Controllers;
using Octopus.TinyTypes;
using Serilog;

namespace CalvaDor.Web.Infrastructure.Binders
{
    /// <summary>
    /// Binds an incoming Http request to an API contract.
    /// The contract is read from the body, then populated from the query string, the route values and any uploaded files.
    /// </summary>
    class ApiContractModelBinder : IModelBinder
    {
        readonly ILogger log;
        readonly ApiContractSerializer serializer;
        readonly ISpacesCache spacesCache;
        readonly IApiContractModelBinderReflectionCache reflectionCache;
        /// <summary>
        /// MVC's own route keys are excluded, so they never bind into contract properties that
        /// happen to be named Action or Controller.
        /// </summary>
        readonly string[] reservedRouteParameters = {"action", "controller"};

        /// <summary>
        /// Resolved once; ConvertedValues closes it over an element type at runtime to turn an
        /// object[] into a T[].
        /// </summary>
        static readonly MethodInfo ConvertToTypedCollectionOpenGenericMethod =
            typeof(ApiContractModelBinder).GetMethod(nameof(ConvertToTypedArray), BindingFlags.Static | BindingFlags.NonPublic)!;

        /// <summary>
        /// Matches Newtonsoft.Json's message for a missing required property, so that
        /// PopulateFromBody can rewrite it as "The X field is required."
        /// </summary>
        static readonly Regex RequiredFieldMissingInJsonRegex = new("Required property '(?<PropertyName>.*)' not found in JSON.", RegexOptions.Compiled);

        /// <summary>
        /// Wraps a single raw value in a JSON object so the API serializer, with its own
        /// converters, can turn it into the target property type.
        /// </summary>
        public class DeserializationContainer
        {
            const string PropertyName = "Value";
            const string TypeName = "Container";
            readonly ApiContractSerializer serializer;
            readonly Type containerType;
            readonly object rawValue;

            public DeserializationContainer(ApiContractSerializer serializer, Type propertyType, object rawValue)
            {
                this.serializer = serializer;
                // The container type is built on every construction, so each instance creates its
                // own dynamic assembly.
                containerType = BuildContainerType(propertyType);
                this.rawValue = rawValue;
            }

            /// <summary>
            /// Given a type of `string` for example, generates the following code: `{  string Value { get; set; }  }`.
            /// </summary>
            static Type BuildContainerType(Type propertyType)
            {
                // A Guid name keeps each dynamic assembly distinct, so repeated calls for the same
                // property type don't collide.
                var availableAssembly = AssemblyBuilder.DefineDynamicAssembly(
                    new AssemblyName(Guid.NewGuid().ToString()),
                    AssemblyBuilderAccess.RunAndCollect); // Using RunAndCollect so that we can dispose of the dynamic assembly after we're done.
                var typeBuilder = availableAssembly
                    .DefineDynamicModule("Serialization")
                    .DefineType(TypeName, TypeAttributes.Public);

                // The generated type has only the Value property and the implicit default
                // constructor, which is enough for the serializer to create and fill it.
                WithPropertyOfType(typeBuilder, propertyType);

                var createdType = typeBuilder.CreateType();
                if (createdType == null)
                    Octopus.Core.ShouldNeverHappen.ThisShouldNeverHappen
                        .Since("2022-11-22")
                        .But("the container was unable to be deserialized");

                return createdType!;
            }

            static void WithPropertyOfType(TypeBuilder typeBuilder, Type propertyType)
            {
                // The backing field is named "_value" and is reached only through the emitted
                // accessors below.
                var fb = typeBuilder.DefineField("_" + PropertyName.ToLower(), propertyType, FieldAttributes.Private | FieldAttributes.HasDefault); //Serialization will fail if we don't know we have a default
                var pb = typeBuilder.DefineProperty(PropertyName,
                    PropertyAttributes.None,
                    propertyType,
                    Type.EmptyTypes);

                // The get_/set_ names with SpecialName follow the accessor convention, so
                // reflection and the serializer see an ordinary read/write property.
                var getMethodImpl = typeBuilder.DefineMethod("get_Value",
                    MethodAttributes.Public |
                    MethodAttributes.SpecialName |
                    MethodAttributes.HideBySig,
                    propertyType,
                    Type.EmptyTypes);

                var setMethodImpl = typeBuilder.DefineMethod("set_Value",
                    MethodAttributes.Public |
                    MethodAttributes.SpecialName |
                    MethodAttributes.HideBySig,
                    null,
                    new[] { propertyType });

                var generateIlForGetMethodImplementation = getMethodImpl.GetILGenerator();
                // The getter IL loads this, reads the backing field and returns it.
                generateIlForGetMethodImplementation.Emit(OpCodes.Ldarg_0);
                generateIlForGetMethodImplementation.Emit(OpCodes.Ldfld, fb);
                generateIlForGetMethodImplementation.Emit(OpCodes.Ret);

                var generateIlForSetMethodImplementation = setMethodImpl.GetILGenerator();
                // The setter IL loads this and the incoming value, then stores the value into the
                // backing field.
                generateIlForSetMethodImplementation.Emit(OpCodes.Ldarg_0);
                generateIlForSetMethodImplementation.Emit(OpCodes.Ldarg_1);
                generateIlForSetMethodImplementation.Emit(OpCodes.Stfld, fb);
                generateIlForSetMethodImplementation.Emit(OpCodes.Ret);

                // Without attaching the accessors the property would have no getter or setter, so
                // the serializer couldn't set it and GetDeserializedValue couldn't read it.
                pb.SetGetMethod(getMethodImpl);
                pb.SetSetMethod(setMethodImpl);
            }

            public object GetDeserializedValue()
            {
                // The raw value's ToString is always placed inside JSON quotes, so "true" becomes
                // { "Value": "true" } and the serializer must convert that string into the
                // property type, such as bool.
                using var json = new JsonTextReader(new StringReader($"{{ \"{PropertyName}\": \"{rawValue}\" }}"));
                var status = serializer.Deserialize(json, containerType);
                // Reads Value back from the instance the serializer created.
                return containerType.GetProperty(PropertyName)!.GetValue(status);
            }
        }

        public ApiContractModelBinder(ILogger log, ApiContractSerializer serializer, ISpacesCache spacesCache, IApiContractModelBinderReflectionCache reflectionCache)
        {
            this.log = log;
            this.serializer = serializer;
            this.spacesCache = spacesCache;
            this.reflectionCache = reflectionCache;
        }

        /// <summary>
        /// Records binding failures in ModelState and sets a failed result instead of throwing, so
        /// the action's model validation sees them.
        /// </summary>
        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // The activity is only traced if binding takes longer than 25 ms.
            using var activity = ActivitySources.Default
                .StartActivity(nameof(ApiContractModelBinder))
                .TraceIfDurationExceeds(TimeSpan.FromMilliseconds(25));

            var request = bindingContext.HttpContext.Request;
            var modelType = bindingContext.ModelType;
            var modelProperties = modelType.GetProperties();

            // This binder only works for an endpoint receiving a contract as its first argument.
            // It won't work as a secondary argument, and won't work if you have route binding inside the contract.
            if (!bindingContext.IsTopLevelObject)
            {
                // The error is keyed by the field name so it shows up against the parameter being
                // bound.
                bindingContext.ActionContext.ModelState
                    .TryAddModelError(bindingContext.FieldName, "API contract binding only works for top-level objects. Nesting commands or requests inside other commands or requests is not supported.");
                bindingContext.Result = ModelBindingResult.Failed();
                return;
            }

            try
            {
                // Get the parameter objects we're supporting
                var routeParameters = request.RouteValues
                    .Where(kvp => !reservedRouteParameters.Contains(kvp.Key))
                    .ToDictionary(kvp => kvp.Key, kvp => new[] {kvp.Value});

                // Each query key keeps all its values, so ?ids=a&ids=b gives ["a", "b"]. Route
                // values are wrapped in one-element arrays above, so both dictionaries share the
                // same shape.
                var queryParameters = request.Query
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Cast<object>().ToArray());

                //Parse the body to get the base object (even if there's no content)
                //Then populate it from the query
                //Then from the route
                var model = await PopulateFromBody(request, bindingContext, modelType, request.HttpContext.RequestAborted);
                // No extra error is added here; any serializer errors were already put into
                // ModelState by the handler in PopulateFromBody.
                if (model == null)
                {
                    bindingContext.Result = ModelBindingResult.Failed();
                    return;
                }

                // The query goes first and the route second, so a route value replaces a query
                // value for the same property, and both replace body values.
                PopulateFromDictionary(bindingContext, modelProperties, model, queryParameters);
                PopulateFromDictionary(bindingContext, modelProperties, model, routeParameters);
                // Runs after the route population, so a SpaceId already bound from the body, query
                // or route is kept.
                TryPopulateSpaceIdFromSpaceIdentifier(bindingContext, model, modelType, routeParameters);
                // Single-file properties are filled before collection properties; the two only
                // touch properties of different types.
                PopulateFileUploadProperties(request, modelProperties, model);
                PopulateFileUploadCollectionProperties(request, modelProperties, model);

                bindingContext.Result = ModelBindingResult.Success(model);
            }
            catch (Exception ex)
            {
                // The exception message is both logged and added to ModelState, so the client sees
                // it as a validation error.
                log.Warning(ex, "The ApiContractModelBinder encountered an exception binding model of type {ModelType} for endpoint {Endpoint}: {Message}",
                    modelType.Name,
                    bindingContext.ActionContext.HttpContext.Request.Path,
                    ex.Message);
                bindingContext.ActionContext.ModelState.TryAddModelError(bindingContext.FieldName, ex.Message);
                bindingContext.Result = ModelBindingResult.Failed();
            }
        }

        /// <summary>
        /// With exactly one uploaded file, that file goes to the first FileUploadRequest property
        /// whatever its form field name. With several files, each property takes the file whose
        /// form field name equals the property name, and properties without a match stay unset.
        /// </summary>
        void PopulateFileUploadProperties(HttpRequest request, PropertyInfo[] modelProperties, object model)
        {
            if (!IsFileUploadRequest(request) || !request.HasFiles())
                return;

            var fileUploadPropertyInfos = modelProperties.Where(x => x.PropertyType == typeof(FileUploadRequest)).ToList();

            if (!fileUploadPropertyInfos.Any()) return;

            if (request.Form.Files.Count == 1)
            {
                var file = request.Form.Files[0];
                fileUploadPropertyInfos.First()
                    .SetValue(model, new FileUploadRequest(file.OpenReadStream, file.FileName, file.Length));
            }
            else
            {
                foreach (var propertyInfo in fileUploadPropertyInfos)
                {
                    var file = request.Form.Files.GetFile(propertyInfo.Name);
                    if (file != null)
                        propertyInfo.SetValue(model, new FileUploadRequest(file.OpenReadStream, file.FileName, file.Length));
                }
            }
        }

        /// <summary>
        /// Every uploaded file goes to each property that can hold a List&lt;FileUploadRequest&gt;,
        /// such as IEnumerable&lt;FileUploadRequest&gt; or List&lt;FileUploadRequest&gt;. A
        /// FileUploadRequest[] property passes the first filter but is skipped, because a List
        /// can't be assigned to an array.
        /// </summary>
        void PopulateFileUploadCollectionProperties(HttpRequest request, PropertyInfo[] modelProperties, object model)
        {
            if (!IsFileUploadRequest(request) || !request.HasFiles())
                return;

            var fileUploadPropertyInfos = modelProperties.Where(x => x.PropertyType.IsAssignableTo<IEnumerable<FileUploadRequest>>());
            var files = request.Form.Files.Select(x => new FileUploadRequest(x.OpenReadStream, x.FileName, x.Length)).ToArray();

            foreach (var fileUploadPropertyInfo in fileUploadPropertyInfos)
            {
                //deal with the simple scenario only for now
                if (typeof(List<FileUploadRequest>).IsAssignableTo(fileUploadPropertyInfo.PropertyType))
                {
                    // Each property gets its own List built from the same FileUploadRequest
                    // instances.
                    fileUploadPropertyInfo.SetValue(model, files.ToList());
                }
            }
        }

        /// <summary>
        /// Parameters after ';' are dropped, so "multipart/form-data; boundary=x" compares as
        /// "multipart/form-data". The comparison is exact and case-sensitive.
        /// </summary>
        bool IsFileUploadRequest(HttpRequest request)
        {
            var contentType = request.ContentType ?? "";
            var contentTypeForRequest = contentType.Split(";").FirstOrDefault();

            return contentTypeForRequest != null && contentTypeForRequest is ("application/octet-stream" or "multipart/form-data");
        }

        /// <summary>
        /// Upload requests never read the body as JSON; the contract is created with Activator, and
        /// nonPublic true allows a private parameterless constructor.
        /// </summary>
        async Task<object?> PopulateFromBody(HttpRequest request, ModelBindingContext bindingContext, Type modelType, CancellationToken cancellationToken)
        {
            if (IsFileUploadRequest(request))
            {
                // If the contract has no parameterless constructor, Activator throws and the catch
                // in BindModelAsync fails the binding.
                return Activator.CreateInstance(modelType, true);
            }

            using var streamReader = new StreamReader(request.Body);
            var json = await streamReader.ReadToEndAsync(cancellationToken);

            //If we don't do this the error messaging is super verbose
            json = GetJsonOrDefault(json);

            //We want to know if any required field is missing from the body
            serializer.Error += (_, args) =>
            {
                log.Debug("Error parsing request body for {Member} - {Error}", args.ErrorContext.Member, args.ErrorContext.Error.Message);
                //Use the name of the property with the error if we have it, otherwise fallback to model state binding
                var errorPropertyName = args.ErrorContext.Member?.ToString() ?? bindingContext.FieldName;

                //Attempt to format a helpful error message
                var errorMessage = RequiredFieldMissingInJsonRegex.IsMatch(args.ErrorContext.Error.Message)
                    ? $"The {errorPropertyName} field is required."
                    : args.ErrorContext.Error.Message;

                // TryAddModelError returns false rather than throwing once ModelState reaches its
                // error limit.
                bindingContext.ActionContext.ModelState.TryAddModelError(errorPropertyName, errorMessage);

                //We're handling these errors
                args.ErrorContext.Handled = true;
            };

            // The handled errors above don't stop FromJson, so the returned object can be only
            // partly filled.
            return serializer.FromJson(json, modelType);
        }

        /// <summary>
        /// Empty, whitespace-only, "null" and "\"\"" bodies all become "{}", so a request without a
        /// body still produces an instance whose missing required fields are reported one by one.
        /// </summary>
        static string GetJsonOrDefault(string json) => string.IsNullOrEmpty(json) || json.Trim() is "" or "null" or "\"\"" ? "{}" : json;

        /// <summary>
        /// The CSV and plus-sign property sets are fetched from the reflection cache once per
        /// dictionary, not once per parameter.
        /// </summary>
        void PopulateFromDictionary(ModelBindingContext bindingContext, PropertyInfo[] modelProperties, object model, IEnumerable<KeyValuePair<string, object[]>> parameters)
        {
            var propertiesToBindFromCsv = reflectionCache.GetPropertiesToBindFromCsv(bindingContext);
            var propertiesToPreservePlusSigns = reflectionCache.GetPropertiesToPreservePlusSigns(bindingContext);
            foreach (var parameter in parameters)
            {
                PopulateProperty(bindingContext, modelProperties, model, parameter, propertiesToPreservePlusSigns, propertiesToBindFromCsv);
            }
        }

        void PopulateProperty(ModelBindingContext bindingContext,
                              PropertyInfo[] modelProperties,
                              object model,
                              KeyValuePair<string, object[]> parameter,
                              IEnumerable<string> propertiesToPreservePlusSigns,
                              IEnumerable<string> propertiesToBindFromCsv)
        {
            // A parameter with no values leaves the property untouched.
            var values = parameter.Value;
            if (values.None())
                return;

            // Keys match property names case-insensitively, so ?spaceid=x binds to SpaceId.
            // Unknown keys are ignored, and two properties differing only by case make
            // SingleOrDefault throw, which fails the binding.
            var property = modelProperties.SingleOrDefault(p => p.Name.Equals(parameter.Key, StringComparison.OrdinalIgnoreCase));
            if (property is null)
                return;

            // Read-only properties are skipped silently instead of raising an error.
            if (!property.CanWrite)
                return;

            // Query decoding turns '+' into a space, so spaces are turned back into '+' for the
            // listed properties; "a b" becomes "a+b", and a real space becomes '+' as well.
            if (propertiesToPreservePlusSigns.Contains(property.Name))
                values = values.Select(o => o is string s ? s.Replace(" ", "+") : o).ToArray();

            // Request is supposed to be a collection
            var collectionType = reflectionCache.GetCollectionType(property.PropertyType);
            if (collectionType == null)
            {
                PopulateProperty(bindingContext, model, values, property);
                return;
            }

            PopulateCollectionProperty(bindingContext, model, collectionType, propertiesToBindFromCsv, parameter.Key, values, property);
        }

        void PopulateCollectionProperty(ModelBindingContext bindingContext,
                                        object model,
                                        Type collectionType,
                                        IEnumerable<string> propertiesToBindFromCsv,
                                        string parameterName,
                                        object[] values,
                                        PropertyInfo property)
        {
            // The element type is the first generic argument of the collection type the cache
            // reports, e.g. int for a collection of int.
            var elementType = collectionType.GenericTypeArguments[0];

            object convertedValue;
            // The parameter name is matched case-insensitively against the CSV list. Values
            // ["a,b", "c"] become ["a", "b", "c"], and empty entries are dropped, so "a,,b" gives
            // two items.
            if (propertiesToBindFromCsv.Contains(parameterName, StringComparer.InvariantCultureIgnoreCase))
            {
                // If we have a comma separated list of projects, make it a list of multiple items
                // Because http.sys rejects certain combinations of characters in the URL, we accept commas instead of %2c.
                // It's the same as a comma-separated list of query-strings parameters in IIS
                var valuesToSplit = values.Cast<string>()
                    .SelectMany(s => s.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    .Cast<object>();
                convertedValue = ConvertedValues(valuesToSplit.ToArray(), elementType);
            }
            else
            {
                convertedValue = ConvertedValues(values, elementType);
            }

            // The value is a T[], so the property must accept an array; otherwise SetValue throws
            // and BindModelAsync fails the binding.
            SetProperty(bindingContext, model, property, convertedValue);
        }

        void PopulateProperty(ModelBindingContext bindingContext,
                              object model,
                              object[] values,
                              PropertyInfo property)
        {
            // Let's try to make the values the right type for this model. For now, just take the first one and convert it to the item type
            // We don't have collection support for GET requests, because while modelstate would treat it as a collection, the DeserializeObject further up doesn't convert them
            var arg = values.First();
            // TinyTypes go through their TypeDescriptor converter; every other type goes through
            // AmazingConverter.
            var converted = property.PropertyType.IsClosedTypeOf(typeof(TinyType<>))
                ? ConvertToTinyType(property.PropertyType, arg)
                : ConvertUsingAmazingConverter(property.PropertyType, arg);
            SetProperty(bindingContext, model, property, converted);
        }

        object? ConvertToTinyType(Type targetType, object? value)
        {
            // Because value as string is null for any non-string value, only non-blank strings
            // reach the converter. A blank or missing value yields null, which then overwrites the
            // property.
            if (value is null || string.IsNullOrWhiteSpace(value as string))
                return null;

            var converter = TypeDescriptor.GetConverter(targetType);
            // A value the converter can't take also yields null rather than an exception.
            if (!converter.CanConvertFrom(value.GetType()))
                return null;
            return converter.ConvertFrom(value);
        }

        object ConvertUsingAmazingConverter(Type targetType, object value)
        {
            // The converter's result is kept only if it is non-null and assignable to the target
            // type; otherwise the JSON container is tried next.
            var convertedValue = AmazingConverter.Convert(value, targetType);

            //Unable to convert it though...
            if (convertedValue == null || !convertedValue.GetType().IsAssignableTo(targetType))
            {
                // Errors from the container are swallowed, so the AmazingConverter result is
                // returned unchanged, whether null or of the wrong type.
                try
                {
                    // Last ditch effort: Make it look like we got this from JSON. This allows us to fit into model of `Command {string ResetEncryptionKeys} where we sent "true" or "false"
                    convertedValue = new DeserializationContainer(serializer, targetType, value).GetDeserializedValue();
                }
                catch (Exception)
                {
                    //We tried :(
                }
            }

            return convertedValue;
        }

        /// <summary>
        /// A SpaceId is only filled when the cache reports a SpaceId property, the action runs in a
        /// controller context and the property doesn't already hold a SpaceId. Default-space
        /// controllers fall back to the default space; space- and mixed-scoped controllers rely
        /// only on the route identifier.
        /// </summary>
        void TryPopulateSpaceIdFromSpaceIdentifier(
            ModelBindingContext bindingContext,
            object model,
            Type modelType,
            IDictionary<string, object[]> routeParameters)
        {
            var spaceIdProperty = reflectionCache.GetSpaceIdProperty(modelType);
            if (spaceIdProperty == null)
                return;

            if (bindingContext.ActionContext is not ControllerContext controllerContext)
                return;

            // A SpaceId already bound from the body, query or route takes precedence over the
            // route's space identifier.
            if (spaceIdProperty.GetValue(model) is SpaceId)
                return;

            var declaringType = controllerContext.ActionDescriptor.MethodInfo.DeclaringType;
            SpaceId? spaceIdValue;

            if (IsSpaceScopedWithDefaultSpaceController(declaringType))
            {
                spaceIdValue = TryToGetSpaceIdFromSpaceIdentifier(routeParameters)
                               ?? TryToGetSpaceIdFromDefaultSpace();
            }
            else if (IsSpaceOrMixedScopedController(declaringType))
            {
                spaceIdValue = TryToGetSpaceIdFromSpaceIdentifier(routeParameters);
            }
            else
            {
                // the controller is not space scoped, hence we shouldn't bind the spaceId
                return;
            }

            // If no space is found, the property keeps its current value instead of being cleared.
            if (spaceIdValue == null)
                return;

            SetProperty(bindingContext, model, spaceIdProperty, spaceIdValue);
        }

        /// <summary>
        /// Null types give false, since the == true comparison turns a null result into false.
        /// </summary>
        internal static bool IsSpaceOrMixedScopedController(Type? type)
            => type?.IsAssignableTo<MixedScopedApiController>() == true
               || type?.IsAssignableTo<SpaceScopedApiController>() == true;

        internal static bool IsSpaceScopedWithDefaultSpaceController(Type? declaringType)
            => declaringType?.IsAssignableTo<SpaceScopedWithDefaultSpaceApiController>() == true;

        /// <summary>
        /// After setting the value, any ModelState entry for the property name is removed. A "The
        /// Name field is required." error from the body is therefore dropped once the query
        /// supplies Name.
        /// </summary>
        static void SetProperty(ModelBindingContext bindingContext, object model, PropertyInfo property, object? value)
        {
            void ClearModelStateErrors()
            {
                if (bindingContext.ModelState.ContainsKey(property.Name))
                    bindingContext.ModelState.Remove(property.Name);
            }

            property.SetValue(model, value);
            ClearModelStateErrors();
        }

        /// <summary>
        /// The identifier is looked up first as a space slug and then as a space id. The Id of the
        /// space found is returned, or null if the route value is missing, isn't a string or
        /// matches no space.
        /// </summary>
        SpaceId? TryToGetSpaceIdFromSpaceIdentifier(IDictionary<string, object[]> routeParameters)
        {
            if (!routeParameters.TryGetValue("spaceIdentifier", out var parameterValue)
                || parameterValue?.FirstOrDefault() is not string spaceIdentifier)
                return null;

            var space = spacesCache.GetSpace(spaceIdentifier.ToSpaceSlug()) ?? spacesCache.GetSpace(spaceIdentifier.ToSpaceId());
            return space?.Id.ToSpaceId();
        }

        /// <summary>
        /// Null when the cache has no default space.
        /// </summary>
        SpaceId? TryToGetSpaceIdFromDefaultSpace() => spacesCache.DefaultSpace()?.Id.ToSpaceId();

        /// <summary>
        /// Each value is converted with AmazingConverter, then cast to the element type by the
        /// generic method. Strings ["1", "2"] for an int element give an int[] if both convert; an
        /// element that doesn't convert to T makes the cast throw, and BindModelAsync catches that.
        /// </summary>
        static object ConvertedValues(object[] incomingValues, Type elementType)
        {
            var typedConvertMethod = ConvertToTypedCollectionOpenGenericMethod.MakeGenericMethod(new[] {elementType});

            var valuesAsType = incomingValues.Select(x => AmazingConverter.Convert(x, elementType)).ToArray();

            return typedConvertMethod.Invoke(null, new object[] {valuesAsType})!;
        }

        /// <summary>
        /// Cast&lt;T&gt; throws on any item that isn't a T, and ToArray copies the items into a new
        /// typed array.
        /// </summary>
        static object ConvertToTypedArray<T>(IEnumerable<object> items)
        {
            return items.Cast<T>().ToArray();
        }
    }
}
