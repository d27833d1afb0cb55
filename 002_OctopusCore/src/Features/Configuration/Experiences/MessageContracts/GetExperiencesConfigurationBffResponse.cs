/*
 * Response carrying a single IsEnabled flag, which is false when the response is built through the
 * protected empty constructor until it is set.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Experiences.MessageContracts;

[MessageContract]
public class GetExperiencesConfigurationBffResponse
{
    public GetExperiencesConfigurationBffResponse(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    protected GetExperiencesConfigurationBffResponse() { }

    [Required]
    public bool IsEnabled { get; set; }
}
