namespace CalvaDor.Extensibility.Authentication.Resources;

/// <summary>
/// What the sign-in page tells the server about itself, such as whether it was reached over a
/// secure connection.
/// </summary>
public class LoginState
{
    public bool UsingSecureConnection { get; set; }
}
