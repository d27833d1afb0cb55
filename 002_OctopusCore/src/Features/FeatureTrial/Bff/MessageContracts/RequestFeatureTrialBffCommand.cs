/*
 * Carries the feature type that a trial is requested for. The command is answered by an empty
 * RequestFeatureTrialBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.FeatureTrial.Bff.MessageContracts;

[MessageContract]
public class RequestFeatureTrialBffCommand : ICommand<RequestFeatureTrialBffCommand, RequestFeatureTrialBffResponse>
{
    public RequestFeatureTrialBffCommand(string typeOfFeature)
    {
        TypeOfFeature = typeOfFeature;
    }

    /// <summary>
    /// Marked mandatory so that data-annotation validation rejects a missing value.
    /// </summary>
    [Required]
    public string TypeOfFeature { get; set; }
}
