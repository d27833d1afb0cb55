using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;

namespace CalvaDor.Extensibility.Sashimi.Azure.Common.ControlTypes;

/// <summary>
/// The control a template parameter that takes an Azure account is shown with; its name is the
/// Azure account variable type's.
/// </summary>
public static class AzureControlType
{
    public static readonly ControlType AzureAccount = new("AzureAccount");
}
