namespace Octopus.Core.Persistence
{
    /// <remarks>
    /// The order of the values here is the reverse of precedence, i.e. if you apply a ThrottlingType on top of an existing one, and the new one is
    /// more severe, we should keep it.
    /// </remarks>
    public enum ThrottlingType
    {
        /// <summary>
        /// Values go up in severity, so comparing them numerically picks the more severe one; a new
        /// member must be placed by severity, and Unknown stays the most severe.
        /// </summary>
        None = 0,
        Soft,
        Hard,
        Unknown
    }
}
