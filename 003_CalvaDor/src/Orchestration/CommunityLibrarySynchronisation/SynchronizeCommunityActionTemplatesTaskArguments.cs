/*
 * Declares no members, so a task started with it carries no data.
 */
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.CommunityLibrarySynchronisation
{
    public class SynchronizeCommunityActionTemplatesTaskArguments
    {
    }
}
