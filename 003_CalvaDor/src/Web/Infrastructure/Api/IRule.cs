namespace CalvaDor.Web.Infrastructure.Api
{
    /// <summary>
    ///   Specialization rules. Implementations of IRule will be inspected for all known
    ///   rule types, and can implement zero or more of the known rules.
    /// </summary>
    public interface IRule
    {
        /// <summary>
        /// Every rule carries a description.
        /// </summary>
        string Description { get; }
    }
}
