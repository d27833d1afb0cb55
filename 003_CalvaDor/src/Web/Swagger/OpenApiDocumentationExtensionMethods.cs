/*
 * Shared helpers that fill OpenAPI parameters, operation ids, summaries and descriptions from
 * payload types and their properties. Text comes first from what the document already holds, then
 * from XML doc comments read through Namotion.Reflection, then from DescriptionAttribute. Returned
 * text then has its whitespace runs collapsed to single spaces. Operation ids are derived from the
 * payload type name and a version segment at the end of the route.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.OpenApi;
using Namotion.Reflection;
using Octopus.Core.Extensions;
using Octopus.CoreUtilities.Extensions;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    static class OpenApiDocumentationExtensionMethods
    {
        /// <summary>
        /// Builds a query-string parameter for one payload property. Its schema is generated from
        /// the property type through the shared schema repository, and its name is camel-cased, so
        /// Id becomes id. Required and Description are then filled by the overload below.
        /// </summary>
        public static OpenApiParameter CreateOpenApiParameterFrom(this OperationFilterContext context, PropertyInfo property)
        {
            var openApiParameter = new OpenApiParameter
            {
                Schema = context
                    .SchemaGenerator
                    .GenerateSchema(property.PropertyType, context.SchemaRepository, property),
                In = ParameterLocation.Query,
                Name = ToCamelCase(property.Name)
            };

            context.EnrichOpenApiParameterFrom(openApiParameter, property);

            return openApiParameter;
        }

        /// <summary>
        /// Only concrete OpenApiParameter instances are changed. Required is overwritten: it is
        /// true for path parameters or when the property has [Required], and false otherwise, even
        /// if it was set before.
        /// </summary>
        public static void EnrichOpenApiParameterFrom(this OperationFilterContext context, IOpenApiParameter parameter, PropertyInfo property)
        {
            if (parameter is not OpenApiParameter operationFilterParameter)
            {
                return;
            }

            var attributes = property.GetCustomAttributes().ToArray();

            operationFilterParameter.Required = parameter.In == ParameterLocation.Path ||
                                                attributes.OfType<RequiredAttribute>().Any();

            operationFilterParameter.Description = parameter.OpenApiDescriptionFrom(property);
        }

        /// <summary>
        /// Same logic as the OperationFilterContext overload, for callers that hold a
        /// ParameterFilterContext.
        /// </summary>
        public static void EnrichOpenApiParameterFrom(this ParameterFilterContext context, IOpenApiParameter parameter, PropertyInfo property)
        {
            if (parameter is not OpenApiParameter operationFilterParameter)
            {
                return;
            }

            var attributes = property.GetCustomAttributes().ToArray();

            operationFilterParameter.Required = parameter.In == ParameterLocation.Path ||
                                                attributes.OfType<RequiredAttribute>().Any();

            operationFilterParameter.Description = parameter.OpenApiDescriptionFrom(property);
        }

        /// <summary>
        /// Takes the first non-blank source in this order: the parameter's own description, the XML
        /// summary, the XML remarks, then a DescriptionAttribute. Returns null if none has text;
        /// otherwise returns the text with whitespace collapsed.
        /// </summary>
        public static string? OpenApiDescriptionFrom(this IOpenApiParameter parameter, PropertyInfo property)
        {
            var description = parameter.Description.NullIfNullOrWhitespace() ??
                              property.GetXmlDocsTag("summary").NullIfNullOrWhitespace() ??
                              property.GetXmlDocsTag("remarks")?.NullIfNullOrWhitespace() ??
                              property.GetCustomAttributes<DescriptionAttribute>().SingleOrDefault()?.Description;
            if (description is null)
                return null;

            return description.ConsolidateWhitespace();
        }

        public static string? DeriveOperationId(this OperationFilterContext context, OpenApiOperation operation, Type payloadType)
        {
            // An id that is already set is returned unchanged.
            if (!string.IsNullOrWhiteSpace(operation.OperationId))
                return operation.OperationId;

            string operationId = ToCamelCase(payloadType.Name);
            // Example: payload GetWidgetRequestV2 on route api/widgets/v2 gives
            // getWidgetRequestV2, then getWidget once the suffix is stripped, then getWidgetV2
            // below. A route without a trailing /vN gets no version appended.
            operationId = PayloadSuffixRemovalRegex.Replace(operationId, string.Empty);

            var match = VersionSuffixRouteRegex.Match(context.ApiDescription.RelativePath!);

            if (match.Success)
            {
                operationId = operationId + "V" + match.Groups[1].Value;
            }

            return operationId;
        }

        public static string? DeriveSummary(this OperationFilterContext context, OpenApiOperation operation, Type payloadType)
        {
            // An existing summary wins; otherwise the payload type's XML summary is used, then its
            // first DescriptionAttribute.
            var summary = operation.Summary.NullIfNullOrWhitespace() ??
                          GetXmlDocsOrDescription(payloadType);

            if (summary is null)
                return null;

            return summary.ConsolidateWhitespace();
        }

        /// <summary>
        /// Unlike the overload above, this ignores any summary already on the operation.
        /// </summary>
        public static string? DeriveSummary(this OperationFilterContext context, Type payloadType)
        {
            var summary = GetXmlDocsOrDescription(payloadType);

            if (summary is null)
                return null;

            return summary.ConsolidateWhitespace();
        }

        static string? GetXmlDocsOrDescription(Type payloadType)
        {
            return payloadType.GetXmlDocsTag("summary").NullIfNullOrWhitespace() ??
                   payloadType.GetCustomAttributes().OfType<DescriptionAttribute>().FirstOrDefault()?.Description;
        }

        public static string? DeriveOperationDescription(this OpenApiOperation operation, OperationFilterContext context, Type payloadType)
        {
            var description = operation.Description.NullIfNullOrWhitespace() ??
                              payloadType.GetXmlDocsTag("remarks").NullIfNullOrWhitespace() ??
                              payloadType.GetCustomAttributes().OfType<DescriptionAttribute>().FirstOrDefault()?.Description;

            description = description?.ConsolidateWhitespace();

            // Returns null when the description equals the summary, for example when both came
            // from the same DescriptionAttribute, so the text is not shown twice.
            if (description == operation.Summary)
                return null;

            return description;
        }

        static readonly Regex ConsolidateWhitespaceRegex = new Regex(@"\s+", RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// Example: "  Gets a\n\twidget " becomes "Gets a widget".
        /// </summary>
        static string ConsolidateWhitespace(this string s)
        {
            return ConsolidateWhitespaceRegex.Replace(s, " ").Trim();
        }

        public static string ToCamelCase(this string value)
        {
            // Only the first character is lowered, so URLPath becomes uRLPath. Null or empty input
            // yields an empty string.
            if (!string.IsNullOrEmpty(value))
            {
                return value[..1].ToLowerInvariant() + value[1..];
            }

            return string.Empty;
        }

        /// <summary>
        /// Strips a trailing Command or Request, with an optional version such as V2, from the
        /// camel-cased type name.
        /// </summary>
        static readonly Regex PayloadSuffixRemovalRegex = new(@"(Command|Request)(V\d+)?$", RegexOptions.Compiled);

        /// <summary>
        /// Matches a relative path that ends in a version segment such as /v3 and captures its
        /// digits.
        /// </summary>
        static readonly Regex VersionSuffixRouteRegex = new(@"/v(\d+)$", RegexOptions.Compiled);

        /// <summary>
        /// Collects distinct tag names across all operations on a path, skipping tags without a
        /// name. A path with no operations yields an empty sequence.
        /// </summary>
        public static IEnumerable<string> GetAllTags(this IOpenApiPathItem pathItem)
        {
            if (pathItem.Operations is null)
                return Array.Empty<string>();

            return pathItem.Operations
                .Select(x => x.Value)
                .SelectMany(o => o.Tags?.AsEnumerable() ?? Array.Empty<OpenApiTagReference>())
                .Select(x => x.Name)
                .WhereNotNull()
                .Distinct();
        }
    }
}
