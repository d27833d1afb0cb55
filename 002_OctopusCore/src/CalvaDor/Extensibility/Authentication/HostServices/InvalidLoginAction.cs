namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// What the login tracker answers before a sign-in attempt, escalating from Continue to Slow to
/// Reject.
/// </summary>
public enum InvalidLoginAction
{
    Continue,
    Slow,
    Reject
}
