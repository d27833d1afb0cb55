using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;

namespace CalvaDor.Extensibility.Sashimi.GoogleCloud.Accounts.ControlTypes;

/// <summary>
/// The control a template parameter that takes a Google Cloud account is shown with; its name is
/// the Google Cloud account variable type's.
/// </summary>
public static class GoogleCloudControlType
{
    public static readonly ControlType GoogleCloudAccount = new("GoogleCloudAccount");
}
