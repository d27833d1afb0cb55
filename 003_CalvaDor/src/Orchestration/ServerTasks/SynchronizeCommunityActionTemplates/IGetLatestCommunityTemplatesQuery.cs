/*
 * Returns the latest community action templates as an array of JSON-model elements, synchronously
 * and without a cancellation token.
 */
using CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates.Json;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates;

public interface IGetLatestCommunityTemplatesQuery
{
    CommunityActionTemplateElement[] GetLatestCommunityTemplates();
}
