/*
 * A document type that exposes only an Id and a Name.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Maintenance
{
    public class RequestSubjectToMaintenanceMode : IDocument
    {
        public string Id { get; }
        public string Name { get; }
    }
}
