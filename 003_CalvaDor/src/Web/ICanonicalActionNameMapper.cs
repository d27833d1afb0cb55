/*
 * Converts between action ids and action names within one project, in either direction.
 */
using System.Collections.Generic;
using Nevermore;

namespace CalvaDor.Web
{
    public interface ICanonicalActionNameMapper
    {
        List<string> GetNamesFromIds(string projectId, ReferenceCollection actionIds);
        List<string> GetIdsFromNames(string projectId, ReferenceCollection actionNames);
    }
}
