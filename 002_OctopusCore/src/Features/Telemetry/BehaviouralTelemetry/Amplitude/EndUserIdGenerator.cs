using Octopus.Data.Model.User;
using Octopus.Core.Features.Licensing;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

public class EndUserIdGenerator : IEndUserIdGenerator
{
    readonly IInstallationIdProvider installationIdProvider;
    readonly IStringAnonymizer stringAnonymizer;
    public EndUserIdGenerator(IInstallationIdProvider installationIdProvider, IStringAnonymizer stringAnonymizer)
    {
        this.installationIdProvider = installationIdProvider;
        this.stringAnonymizer = stringAnonymizer;
    }

    /// <summary>
    /// This is used to give us a hashed user id.
    /// When the user has an email address, the hash is taken from it.
    /// Otherwise the id is scoped to both the user and this particular Octopus instance,
    /// so that users without an email address are unique per Octopus instance.
    /// </summary>
    public string GenerateHashedId(IUser user)
    {
        // Users with an email hash the same value on every instance, while those without are
        // prefixed with the installation id, e.g. "<installation>-Users-1", so equal user ids on
        // different instances don't collide.
        var previouslyHashedValue = string.IsNullOrWhiteSpace(user.EmailAddress) ? $"{installationIdProvider.GetInstallationId()}-{((Octopus.Data.Model.IId<CalvaDor.MessageContracts.Features.Users.UserId>)user).Id}" : user.EmailAddress;
        // A whitespace-only email falls into the instance-scoped branch, just like a missing one.
        return stringAnonymizer.Anonymize(previouslyHashedValue);
    }
}
