/*
 * Looks up an action template by id, with an optional version number that callers may leave null.
 */
using Octopus.Core.Model.Projects;

namespace CalvaDor.Web.Api.Actions
{
    public interface IActionTemplateVersionFinder
    {
        ActionTemplate Find(string id, int? version);
    }
}
