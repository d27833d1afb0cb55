/*
 * Flattens four groups of templated project values into one dictionary keyed by parameter name,
 * then wraps it in a resource.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Extensions
{
    public static class TemplatedProjectValuesExtensionMethods
    {
        public static TemplatedProjectParameterValuesResource ToTemplatedProjectParameterValuesResource(this TemplatedProjectValues templatedProjectValues)
        {
            var parameterValues = new Dictionary<string, PropertyValueResource>();

            // The loops write by indexer, so a later group overwrites an earlier entry with the
            // same name. Sensitive values win over project values, project values win over package
            // values, and package values win over plain ones.
            foreach (var param in templatedProjectValues.ParameterValues)
            {
                parameterValues[param.Name] = new PropertyValueResource(param.Value, false);
            }

            foreach (var param in templatedProjectValues.PackageParameterValues)
            {
                // Stores a package parameter as a JSON object with FeedId, PackageId and Version,
                // where FeedId is taken from Feed.Value.
                var packageParameterValue = JsonConvert.SerializeObject(new
                {
                    FeedId = param.Feed.Value,
                    param.PackageId,
                    param.Version
                });
                parameterValues[param.Name] = new PropertyValueResource(packageParameterValue, false);
            }

            foreach (var param in templatedProjectValues.ProjectParameterValues)
            {
                parameterValues[param.Name] = new PropertyValueResource(param.Value, false);
            }

            foreach (var param in templatedProjectValues.SensitiveParameterValues)
            {
                // Only these entries are flagged true as sensitive. The inner Value is unwrapped
                // to get the stored value.
                parameterValues[param.Name] = new PropertyValueResource(param.Value.Value, true);
            }

            return new TemplatedProjectParameterValuesResource { ParameterValues = parameterValues };
        }
    }
}
