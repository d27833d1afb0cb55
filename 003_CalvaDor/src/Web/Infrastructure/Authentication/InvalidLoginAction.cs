namespace CalvaDor.Web.Infrastructure.Authentication
{
    /// <summary>
    /// Response to repeated failed logins, escalating from Continue to Slow to Ban.
    /// </summary>
    public enum InvalidLoginAction
    {
        Continue,
        Slow,
        Ban,
    }
}
