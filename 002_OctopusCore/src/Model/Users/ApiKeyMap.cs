/*
 * Maps API keys by owner, hash and creation time. A duplicate hash is rejected with a generic
 * error message.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Users
{
    public class ApiKeyMap : DocumentMap<ApiKey>
    {
        public ApiKeyMap()
        {
            Column(m => m.UserId);
            Column(m => m.ApiKeyHashed);
            Column(m => m.Created);
            Unique("ApiKeyUnique", "ApiKeyHashed", "An error occurred when generating an API key");
        }
    }
}
