/*
 * Extension methods for building Swagger path items and operations, plus one that copies
 * validation attributes from a .NET property onto its schema. Operations are placed on a path item
 * by HTTP method, and GetAllTags reads them back. Responses and produced content types are added
 * to an operation, with each collection created the first time it is needed. Schema properties are
 * filled from attributes found through JsonExtensions.PropertyInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Serialization;
using CalvaDor.MessageContracts.Features.Forms;

namespace Octopus.Core.Resources.Swagger
{
    public static class SwaggerExtensions
    {
        public static bool TryAddOperation(this PathItem pathItem, string method, Operation operation)
        {
            // The method is upper-cased first, so "get" and "Get" both land on Get. An operation
            // already set for that verb is replaced.
            switch (method.ToUpper())
            {
                case "GET":
                    pathItem.Get = operation;
                    return true;
                case "PUT":
                    pathItem.Put = operation;
                    return true;
                case "POST":
                    pathItem.Post = operation;
                    return true;
                case "DELETE":
                    pathItem.Delete = operation;
                    return true;
                case "OPTIONS":
                    pathItem.Options = operation;
                    return true;
                case "HEAD":
                    pathItem.Head = operation;
                    return true;
                case "PATCH":
                    pathItem.Patch = operation;
                    return true;
                default:
                    // Any other verb, such as "TRACE", leaves the path item unchanged and reports
                    // false.
                    return false;
            }
        }

        public static IEnumerable<string> GetAllTags(this PathItem pathItem)
        {
            var allOperations = new[] { pathItem.Get, pathItem.Put, pathItem.Post, pathItem.Delete, pathItem.Options, pathItem.Head, pathItem.Patch };
            // Unset verbs are skipped, and a tag shared by several operations appears once.
            return allOperations.Where(o => o != null).SelectMany(o => o.Tags).Distinct();
        }

        public static void AddDefaultResponse(this Operation operation)
        {
            AddResponse(operation, "200", "OK - Default");
        }

        public static void AddResponse(this Operation operation, string id, string description, Schema schema = null)
        {
            if (operation.Responses == null)
                operation.Responses = new Dictionary<string, Response>();

            // Writing by key means a second response with the same id, such as "200", replaces the
            // first.
            operation.Responses[id] = new Response
            {
                Description = description,
                Schema = schema
            };
        }

        public static void AddProduces(this Operation operation, string contentType)
        {
            if (operation.Produces == null)
                operation.Produces = new List<string>();

            // Content types are appended in call order.
            operation.Produces.Add(contentType);
        }

        public static Schema AssignValidationProperties(this Schema schema, JsonProperty jsonProperty)
        {
            var propertyInfo = jsonProperty.PropertyInfo();
            // With no backing property there are no attributes to read, so the schema is returned
            // unchanged, and ReadOnly is not set either.
            if (propertyInfo == null)
                return schema;

            // Only attributes declared directly on the property are read. When two attributes set
            // the same field, such as MinLength and StringLength, the one visited later wins.
            foreach (var attribute in propertyInfo.GetCustomAttributes(false))
            {
                if (attribute is DefaultValueAttribute defaultValueAttribute)
                    schema.Default = defaultValueAttribute.Value;

                if (attribute is RegularExpressionAttribute regexp)
                    schema.Pattern = regexp.Pattern;

                // A range bound is copied only if its text parses as an int: Range(1, 65535) gives
                // 1 and 65535, while Range(0.5, 1.5) sets neither.
                if (attribute is RangeAttribute range && int.TryParse(range.Maximum.ToString(), out var max))
                    schema.Maximum = max;

                if (attribute is RangeAttribute min && int.TryParse(min.Minimum.ToString(), out var minvalue))
                    schema.Minimum = minvalue;

                if (attribute is MinLengthAttribute minlength)
                    schema.MinLength = minlength.Length;

                if (attribute is MaxLengthAttribute maxlength)
                    schema.MaxLength = maxlength.Length;

                if (attribute is StringLengthAttribute strlength)
                {
                    schema.MinLength = strlength.MinimumLength;
                    schema.MaxLength = strlength.MaximumLength;
                }
            }

            // A property Json.NET cannot write to is marked read-only in the schema.
            if (!jsonProperty.Writable)
            {
               schema.ReadOnly = true;
            }

            // The same schema instance is returned, so calls can be chained.
            return schema;
        }
    }
}
