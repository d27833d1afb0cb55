/*
 * Round-trips a space reference credential and a platform hub reference credential through JSON
 * with the API serializer settings. Each must come back equal to what was written, so neither may
 * be read back as the other kind.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Serialization;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Tests.Core.Model;

public class GitRepositoryAccessCredentialJsonConverterTests
{
    [Fact]
    public void Space_and_platform_hub_reference_credentials_are_each_read_back_as_their_own_kind()
    {
        var settings = JsonSerialization.CreateApiSerializerSettings();
        GitRepositoryAccessCredential RoundTrip(GitRepositoryAccessCredential credential) =>
            JsonConvert.DeserializeObject<GitRepositoryAccessCredential>(JsonConvert.SerializeObject(credential, settings), settings)!;

        var space = new ReferenceGitRepositoryAccessCredential(new GitCredentialId("GitCredentials-1"));
        var platformHub = new PlatformHubReferenceGitRepositoryAccessCredential(new GitCredentialId("GitCredentials-2"));

        Assert.Equal(space, RoundTrip(space));
        Assert.Equal(platformHub, RoundTrip(platformHub));
    }
}
