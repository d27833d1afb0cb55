/*
 * A string tiny type naming Git ref validation outcomes, compared without regard to case. Each
 * static property builds a new instance on every read, and the public constructor also accepts any
 * other text.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

public class ValidatePlatformHubGitRefBffResponseType : CaseInsensitiveStringTinyType
{
    public ValidatePlatformHubGitRefBffResponseType(string value) : base(value)
    {
    }

    public static ValidatePlatformHubGitRefBffResponseType Success => new("Success");
    public static ValidatePlatformHubGitRefBffResponseType ConnectionFailed => new("ConnectionFailed");
    public static ValidatePlatformHubGitRefBffResponseType GitRefNotFound => new("GitRefNotFound");
}
