/*
 * Lets an entity produce its export representation, returned untyped as object.
 */
using Octopus.Core.Model;

namespace Octopus.Core.Serialization.ExportModel
{
    public interface IExportable
    {
        object Export();
    }
}
