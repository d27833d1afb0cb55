/*
 * Builds the API status message resource from a server task status message, copying the title and
 * message unchanged and turning the category enum into text.
 */
using System;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources.Tasks;

namespace Octopus.Core.Mapping.Mappings.ServerTaskMappings
{
    public static class ServerTaskStatusMessageExtensionMethods
    {
        public static ServerTaskStatusMessageResource ToServerTaskStatusMessageResource(this ServerTaskStatusMessage source)
        {
            return new ServerTaskStatusMessageResource
            {
                Title = source.Title,
                Message = source.Message,
                Category = ConvertCategory(source.Category)
            };
        }

        /// <summary>
        /// Only Information, Warning, Error and Success are accepted, and each becomes its enum
        /// name (Warning gives "Warning"); any other value throws ArgumentOutOfRangeException.
        /// </summary>
        static string ConvertCategory(ServerTaskMessageCategory category)
        {
            switch (category)
            {
                case ServerTaskMessageCategory.Information:
                case ServerTaskMessageCategory.Warning:
                case ServerTaskMessageCategory.Error:
                case ServerTaskMessageCategory.Success:
                    return category.ToString();
                default:
                    throw new ArgumentOutOfRangeException(nameof(category), category, null);
            }
        }
    }
}
