using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;

namespace CalvaDor.Extensibility.Sashimi.Aws.Common.ControlTypes;

/// <summary>
/// The control a template parameter that takes an AWS account is shown with; its name is the AWS
/// account variable type's.
/// </summary>
public static class AmazonWebServicesControlType
{
    public static readonly ControlType AmazonWebServicesAccount = new("AmazonWebServicesAccount");
}
