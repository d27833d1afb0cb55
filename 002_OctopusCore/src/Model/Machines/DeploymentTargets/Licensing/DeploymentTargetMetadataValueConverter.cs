/*
 * Stores deployment target metadata in Entity Framework Core as a string column: writes use the
 * metadata's ToString, reads parse the stored text as a JSON object.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json.Linq;

namespace Octopus.Core.Model.Machines.DeploymentTargets.Licensing
{
    public class DeploymentTargetMetadataValueConverter : ValueConverter<DeploymentTargetMetadata, string>
    {
        public DeploymentTargetMetadataValueConverter() : base(metadata => WriteDatabase(metadata), dbValue => ReadDatabase(dbValue))
        {
        }

        static DeploymentTargetMetadata ReadDatabase(string dbValue)
        {
            // JObject.Parse throws when the stored text is not a JSON object.
            return new DeploymentTargetMetadata(JObject.Parse(dbValue));
        }

        static string WriteDatabase(DeploymentTargetMetadata value)
        {
            return value.ToString();
        }
    }
}
