/*
 * Classifies template text as JSON or YAML using System.Text.Json and YamlDotNet parsers. Both
 * checks return false instead of throwing for blank, malformed or otherwise rejected input.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using NJsonSchema;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.CloudTemplates
{
    public class FormatIdentifier : IFormatIdentifier
    {
        public bool IsJson(string template)
        {
            // Leading and trailing whitespace is removed before the bracket test, so " [1,2] " is
            // judged as "[1,2]".
            template = template?.Trim();

            if (string.IsNullOrWhiteSpace(template))
            {
                return false;
            }

            // It's not perfect, but it should be enough for what we need
            if (!(template.StartsWith("{") && template.EndsWith("}")) && !(template.StartsWith("[") && template.EndsWith("]")))
            {
                return false;
            }

            // Only text wrapped in braces or brackets gets here, and it must then parse under
            // strict rules. "{a:1}" passes the bracket test but fails parsing, so the result is
            // false. Trailing commas or comments also make it false.
            try
            {
                JsonDocument.Parse(Encoding.UTF8.GetBytes(template), new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow
                });

                return true;
            }
            catch
            {
                return false;
            }
        }
        
        public bool IsYaml(string template)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                return false;
            }

            try
            {
                using var reader = new StringReader(template);
                var yamlStream = new YamlStream();
                yamlStream.Load(reader);

                // A root that is not a mapping, such as a bare scalar or a sequence, makes this
                // cast throw, so the catch returns false. Text that loads no documents fails on
                // the index and also returns false.
                var yamlMappingNode = (YamlMappingNode)yamlStream.Documents[0].RootNode;

                return yamlMappingNode is not null;
            }
            catch
            {
                return false;
            }
        }
    }
}
