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
        // The same three answers under the names the trackers and authenticators use.
        Allow = Continue,
        NoAction = Continue,
        GoSlow = Slow,
        Delay = Slow,
        Block = Ban,
    }
}
