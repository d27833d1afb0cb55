/*
 * Maps extension configuration documents to ExtensionConfiguration, replacing the table name the
 * base constructor set first, and adds Name and ExtensionAuthor columns.
 */
using System.Linq.Expressions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.RelationalStorage
{
    public class ExtensionConfigurationMapping<T> : ConfigurationMapping<T> where T : ExtensionConfigurationDocument
    {
        public ExtensionConfigurationMapping()
        {
            TableName = "ExtensionConfiguration";
            Column(m => m.Name);
            Column(m => m.ExtensionAuthor);
        }
    }
}
